using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    internal class AreaImpl : IPluginCustomRegion
    {
        public string TagName { get { throw null; } }
        public MenuButton[] GetMenuItems(SessionProfile sessionProfile) { throw null; }
        public string[] SupportedClipboardFormats { get { throw null; } }
        public RegionBase CreateNew(SessionProfile sessionProfile) { throw null; }
        public void Initialize() { throw null; }
        public void Dispose() { throw null; }
    }
}
