using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    public class ClipboardWorker : IClipboardManager
    {
        public ClipboardWorker() { throw null; }
        public bool ContainsAny { get { throw null; } }
        public bool Contains(params string[] formats) { throw null; }
        public object GetData(string format) { throw null; }
        public void GetRegions(Worksheet worksheet, int topCorrection) { throw null; }
        public void SetRegions(Worksheet worksheet) { throw null; }
    }
}
