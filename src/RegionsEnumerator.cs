using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// Walks a sorted region list in order and yields the regions that pass the filters. Every
    /// region is walked, filtered or not, to follow the areas: Depth counts the open area tops,
    /// a collapsed area hides what lies after its top up to and including its bottom, and from
    /// that bottom on TopCorrection holds the hidden height (bottom Y minus top Y) of all
    /// collapsed areas so far. Location.Y - TopCorrection is where a region is shown.
    /// </summary>
    public class RegionsEnumerator : IEnumerator<RegionBase>, IEnumerable<RegionBase>
    {
        /// <summary>
        /// The walk position. Hidden, non-evaluable and protected spans remember the depth of the
        /// top that opened them (-1: none).
        /// </summary>
        struct State
        {
            public int Index, Depth, TopCorrection, PrevCorrection;
            public int HiddenDepth, HiddenTopY, NonEvalDepth, ProtectedDepth;
            public bool HiddenSelected, Visible, Selected, Evaluable;
            public RegionBase Current;
        }

        readonly List<RegionBase> regions;
        readonly Stopwatch watch = new Stopwatch();
        State state;
        State? saved;
        bool filterInvisible, filterNonSelected, filterNonEvaluable, filterDeactivated = true;
        int filterAllBefore, filterAllAfter = int.MaxValue;
        List<Definition> absoluteDefinitions;
        internal bool filterProtected;

        public RegionsEnumerator(List<RegionBase> regions)
        {
            this.regions = regions;
            this.Reset();
        }

        public RegionBase Current { get { return this.state.Current; } }
        object IEnumerator.Current { get { return this.state.Current; } }
        void IEnumerator.Reset() { this.Reset(); }
        public void Dispose() { }
        public IEnumerator<RegionBase> GetEnumerator() { return this; }
        IEnumerator IEnumerable.GetEnumerator() { return this; }

        void Reset()
        {
            this.state = new State { Index = -1, HiddenDepth = -1, NonEvalDepth = -1, ProtectedDepth = -1 };
            this.saved = null;
            this.watch.Restart();
        }

        /// <summary>
        /// The list index of Current: -1 before the first move, Count after the last.
        /// </summary>
        public int CurrentIndex { get { return this.state.Index; } }
        public int LastIndex { get { return this.regions.Count - 1; } }
        public int TopCorrection { get { return this.state.TopCorrection; } }
        public int Depth { get { return this.state.Depth; } }
        public bool Visible { get { return this.state.Visible; } }
        /// <summary>
        /// True also for the hidden content of a selected collapsed area, which goes with it.
        /// </summary>
        public bool Selected { get { return this.state.Selected; } }
        /// <summary>
        /// The shown location, kept relative to its area for hidden regions, so a copy lands
        /// where the region shows.
        /// </summary>
        public Point AbsoluteLocation { get { return new Point(this.Current.Location.X, this.Current.Location.Y - this.state.PrevCorrection); } }
        public bool FilterInvisible { set { this.filterInvisible = value; } }
        public bool FilterNonSelected { set { this.filterNonSelected = value; } }
        /// <summary>
        /// Leaves only evaluable regions outside areas switched off from evaluation.
        /// </summary>
        public bool FilterNonEvaluable { set { this.filterNonEvaluable = value; } }
        /// <summary>
        /// On by default: regions not yet added to a worksheet are left out.
        /// </summary>
        public bool FilterDeactivated { set { this.filterDeactivated = value; } }
        public int FilterAllBefore { set { this.filterAllBefore = value; } }
        public int FilterAllAfter { set { this.filterAllAfter = value; } }
        public List<Definition> AbsoluteDefinitions { set { this.absoluteDefinitions = value; } }
        public event ProgressEventHandler ProgressChanged;

        public void SaveState() { this.saved = this.state; }

        /// <summary>
        /// Goes back to the position of the last SaveState, once; without one it does nothing.
        /// </summary>
        public void RestoreState()
        {
            if (this.saved.HasValue)
                this.state = this.saved.Value;
            this.saved = null;
        }

        public bool MoveNext()
        {
            while (this.state.Index < this.regions.Count)
            {
                if (++this.state.Index >= this.regions.Count)
                    break;
                var region = this.regions[this.state.Index];
                var shown = this.Walk(region);
                if (shown == null || this.state.Index < this.filterAllBefore || this.state.Index > this.filterAllAfter)
                    continue;
                if ((this.filterInvisible && !this.state.Visible) || (this.filterNonSelected && !this.state.Selected) ||
                    (this.filterDeactivated && !region.IsActivated))
                    continue;
                if (this.filterNonEvaluable && !this.state.Evaluable)
                    continue;

                this.state.Current = shown;
                if (this.ProgressChanged != null)
                    this.ProgressChanged(shown, string.Empty, this.state.Index + 1, this.regions.Count, this.watch);
                return true;
            }
            this.state.Current = null;
            return false;
        }

        /// <summary>
        /// Moves the area state over one region and returns what stands for it, or null when it
        /// lies inside a protected area (which then shows as its protected clone).
        /// </summary>
        RegionBase Walk(RegionBase region)
        {
            var area = region as AreaRegion;
            var hidden = this.state.HiddenDepth > -1;
            RegionBase shown = this.state.ProtectedDepth > -1 ? null : region;
            this.state.PrevCorrection = this.state.TopCorrection;
            this.state.Visible = !hidden;
            this.state.Selected = region.Selected || (hidden && this.state.HiddenSelected);
            this.state.Evaluable = this.state.NonEvalDepth == -1 && region is RegionEvaluable && ((RegionEvaluable)region).Evaluable;

            if (area != null && !area.Single)
            {
                if (area.Top)
                {
                    this.state.Depth++;
                    if (!hidden && area.Collapsed)
                    {
                        this.state.HiddenDepth = this.state.Depth;
                        this.state.HiddenTopY = area.Location.Y;
                        this.state.HiddenSelected = area.Selected;
                    }
                    if (this.state.NonEvalDepth == -1 && !area.Evaluable)
                        this.state.NonEvalDepth = this.state.Depth;
                    if (this.filterProtected && shown != null && !string.IsNullOrEmpty(area.Password))
                    {
                        this.state.ProtectedDepth = this.state.Depth;
                        shown = area.CloneProtected();
                    }
                }
                else
                {
                    if (this.state.HiddenDepth == this.state.Depth)
                    {
                        this.state.TopCorrection += area.Location.Y - this.state.HiddenTopY;
                        this.state.HiddenDepth = -1;
                    }
                    if (this.state.NonEvalDepth == this.state.Depth)
                        this.state.NonEvalDepth = -1;
                    if (this.state.ProtectedDepth == this.state.Depth)
                        this.state.ProtectedDepth = -1;
                    this.state.Depth--;
                }
            }
            return shown;
        }

        /// <summary>
        /// A store holding the absolute definitions and the definitions of the evaluable regions
        /// enumerated before Current (all of them once the enumeration has ended).
        /// </summary>
        public Store CreateStore(EvaluationContext context)
        {
            var store = context.CreateStore();
            Evaluation.Replay(store, this.absoluteDefinitions);

            var before = new RegionsEnumerator(this.regions)
            {
                filterInvisible = this.filterInvisible, filterNonSelected = this.filterNonSelected,
                filterNonEvaluable = this.filterNonEvaluable, filterDeactivated = this.filterDeactivated,
                filterAllBefore = this.filterAllBefore, filterAllAfter = this.filterAllAfter, filterProtected = this.filterProtected
            };
            while (before.MoveNext() && (this.Current == null || before.CurrentIndex < this.CurrentIndex))
                if (before.Current is RegionEvaluable)
                    Evaluation.Replay(store, ((RegionEvaluable)before.Current).Values);
            return store;
        }
    }
}
