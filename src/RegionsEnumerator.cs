using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    public class RegionsEnumerator : IEnumerator<RegionBase>, IEnumerable<RegionBase>
    {
        public RegionsEnumerator(List<RegionBase> regions) { throw null; }
        public RegionBase Current { get { throw null; } }
        object IEnumerator.Current { get { throw null; } }
        public bool MoveNext() { throw null; }
        void IEnumerator.Reset() { throw null; }
        public void Dispose() { throw null; }
        public IEnumerator<RegionBase> GetEnumerator() { throw null; }
        IEnumerator IEnumerable.GetEnumerator() { throw null; }

        public int CurrentIndex { get { throw null; } }
        public int LastIndex { get { throw null; } }
        public int TopCorrection { get { throw null; } }
        public int Depth { get { throw null; } }
        public bool Visible { get { throw null; } }
        public bool Selected { get { throw null; } }
        public Point AbsoluteLocation { get { throw null; } }
        public bool FilterInvisible { set { throw null; } }
        public bool FilterNonSelected { set { throw null; } }
        public bool FilterNonEvaluable { set { throw null; } }
        public bool FilterDeactivated { set { throw null; } }
        public int FilterAllBefore { set { throw null; } }
        public int FilterAllAfter { set { throw null; } }
        internal bool filterProtected;
        public List<Definition> AbsoluteDefinitions { set { throw null; } }
        public event ProgressEventHandler ProgressChanged;
        public void SaveState() { throw null; }
        public void RestoreState() { throw null; }
        public Store CreateStore(EvaluationContext context) { throw null; }
    }
}
