using System;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Plugin that supplies the area region: a collapsible pair of dividers. Worksheet registers
    /// it with the math plugin.
    /// </summary>
    internal class AreaImpl : IPluginCustomRegion
    {
        public string TagName
        {
            get { return "area"; }
        }

        /// <summary>
        /// One insert button: an opening divider focused at the pointer and its closing divider
        /// three grid steps below.
        /// </summary>
        public MenuButton[] GetMenuItems(SessionProfile sessionProfile)
        {
            var button = new MenuButton("Area", delegate(MenuButtonArgs args)
            {
                var top = new AreaRegion(args.SessionProfile) { Top = true };
                var bottom = new AreaRegion(args.SessionProfile);
                bottom.Location = new System.Drawing.Point(0, GlobalProfile.CanvasGridSize * 3);
                args.CurrentRegions = new RegionBase[] { top, bottom };
            });
            button.Name = "area_insert";
            button.Location = MenuButtonLocation.InsertMenu;
            return new MenuButton[] { button };
        }

        /// <summary>
        /// Areas are never built from clipboard data.
        /// </summary>
        public string[] SupportedClipboardFormats
        {
            get { return new string[0]; }
        }

        public RegionBase CreateNew(SessionProfile sessionProfile)
        {
            return new AreaRegion(sessionProfile);
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }
    }
}
