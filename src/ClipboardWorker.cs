using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Control
{
    /// <summary>
    /// In-process clipboard. It is shared by all worksheets, so regions copied in one paste into
    /// another. Regions are kept as copies under the worksheet's own format name.
    /// </summary>
    public class ClipboardWorker : IClipboardManager
    {
        /// <summary>
        /// One of the two formats Worksheet's PASTE looks for before asking the region plugins.
        /// </summary>
        public const string RegionsFormat = "MemoryStream";

        private static readonly Dictionary<string, object> data = new Dictionary<string, object>();

        public bool ContainsAny
        {
            get { lock (data) return data.Count > 0; }
        }

        /// <summary>
        /// True when any of the formats is held; an empty list matches nothing.
        /// </summary>
        public bool Contains(params string[] formats)
        {
            lock (data)
                foreach (string format in formats)
                    if (data.ContainsKey(format))
                        return true;
            return false;
        }

        public object GetData(string format)
        {
            object value;
            lock (data)
                data.TryGetValue(format, out value);
            return value;
        }

        /// <summary>
        /// Pastes copies of the held regions at the pointer. The worksheet corrects for
        /// collapsed areas itself, so topCorrection is not needed here.
        /// </summary>
        public void GetRegions(Worksheet worksheet, int topCorrection)
        {
            var held = this.GetData(RegionsFormat) as List<RegionBase>;
            if (held == null)
                return;

            // Some regions do not copy their location when cloned, so it is set again.
            var regions = new List<RegionBase>();
            foreach (RegionBase region in held)
            {
                RegionBase copy = region.Clone();
                copy.Location = region.Location;
                regions.Add(copy);
            }
            worksheet.CreateRegions(regions, false, LocationCorrectionMode.CorrectWithCursor);
        }

        /// <summary>
        /// Holds copies of the selected regions, placed relative to the selection's top left
        /// corner.
        /// </summary>
        public void SetRegions(Worksheet worksheet)
        {
            Rectangle bounds = worksheet.GetRegionsBounds(true);
            var copies = new List<RegionBase>();
            RegionsEnumerator enumerator = worksheet.GetRegionsEnumeratorInternal();
            enumerator.FilterNonSelected = true;
            while (enumerator.MoveNext())
            {
                RegionBase copy = enumerator.Current.Clone();
                copy.Location = new Point(enumerator.AbsoluteLocation.X - bounds.X, enumerator.AbsoluteLocation.Y - bounds.Y);
                copies.Add(copy);
            }

            lock (data)
            {
                data.Clear();
                data[RegionsFormat] = copies;
            }
        }
    }
}
