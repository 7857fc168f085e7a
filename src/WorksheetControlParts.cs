using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    public partial class WorksheetControl
    {
        protected virtual LocationContext GetLocationContext(RegionBase ctrl) { throw null; }
        protected virtual LocationContext GetLocationContext(Point pnt) { throw null; }
        protected virtual void CopyOrMoveRegions(RegionsEnumerator enumerator, Point destPnt) { throw null; }
        protected virtual void PageStatusManager(bool forced) { throw null; }
        public virtual int GetRegionIndex(RegionBase region) { throw null; }
        protected internal virtual RegionsEnumerator GetRegionsEnumeratorInternal() { throw null; }
        protected virtual void ShiftY(int vertical, int topStart) { throw null; }
        protected virtual bool MoveCursorAndTryFocusRegion(int xDelta, int yDelta) { throw null; }
        protected virtual void ScrollToRegion(RegionBase region, bool full) { throw null; }
        public virtual void Insert(ButtonAction action) { throw null; }
        public virtual void Insert(string value) { throw null; }
        protected virtual bool LinkOpener(string fileName) { throw null; }
    }
}
