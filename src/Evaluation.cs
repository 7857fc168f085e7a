using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// One evaluation run: the session and worksheet settings its stores start from, the debugger
    /// switches, and the events through which the run reports to the worksheet.
    /// </summary>
    public class EvaluationContext
    {
        readonly SessionProfile sessionProfile;
        readonly WorksheetParams parameters;

        public EvaluationContext(SessionProfile sessionProfile, WorksheetParams parameters)
        {
            this.sessionProfile = sessionProfile;
            this.parameters = parameters;
        }

        public bool BreakNext { get; set; }
        public bool TerminateNext { get; set; }

        /// <summary>
        /// Nothing to keep: the worksheet's toggle has already changed the region's DebugTerms,
        /// which HasBreakpoint reads live.
        /// </summary>
        public void AddBreakpoint(Term term, bool value)
        {
        }

        /// <summary>
        /// The region's own breakpoints count, whether toggled before or during the run.
        /// </summary>
        internal bool HasBreakpoint(RegionEvaluable region)
        {
            return region.DebugTerms.Count > 0;
        }

        public Store CreateStore()
        {
            var store = new Store(this.sessionProfile);
            if (this.parameters != null && !string.IsNullOrEmpty(this.parameters.OutputUnitsSystem))
                store.Scope.OutputUnitsSystem = this.parameters.OutputUnitsSystem;
            return store;
        }

        public event TraceEvaluationData OnDataTrace;
        public event DebugOccuredEventHandler OnDebugStart;
        public event EvaluationEventHandler OnEvaluation;
        public event RegionEvaluationStateEventHandler OnErrorState;
        public event ProgressEventHandler OnProgressChanged;

        internal void RaiseDataTrace(RegionEvaluable region, Store store) { this.OnDataTrace?.Invoke(TermsConverter.ToString(region.Terms), store); }
        internal void RaiseDebugStart(Store store, Entry entry) { this.OnDebugStart?.Invoke(store, entry); }
        internal void RaiseEvaluation(string action) { this.OnEvaluation?.Invoke(action); }
        internal void RaiseErrorState(RegionEvaluable region, bool state) { this.OnErrorState?.Invoke(region, state); }
        internal void RaiseProgress(RegionBase region, int current, int count, Stopwatch watch) { this.OnProgressChanged?.Invoke(region, string.Empty, current, count, watch); }
    }

    public static class Evaluation
    {
        /// <summary>
        /// Evaluates the evaluable regions with list index in [startIndex, endIndex] top-down in one
        /// store. The store starts with the absolute definitions and the definitions that the
        /// regions above startIndex made last time. A failing region gets its error and the run
        /// goes on. The run stops early on TerminateNext or when a region aborts the action, and
        /// it always ends with OnEvaluation: "done", or "abort" after a stop or an exception.
        /// </summary>
        public static void ReEvaluate(List<RegionBase> regions, List<Definition> absoluteDefinitions, int startIndex, int endIndex, bool withTests, SessionProfile sessionProfile, EvaluationContext context)
        {
            string action = "abort";
            try
            {
                var watch = Stopwatch.StartNew();
                var store = context.CreateStore();
                Replay(store, absoluteDefinitions);

                var enumerator = new RegionsEnumerator(regions) { FilterNonEvaluable = true };
                while (enumerator.MoveNext() && enumerator.CurrentIndex <= endIndex)
                {
                    var region = (RegionEvaluable)enumerator.Current;
                    if (enumerator.CurrentIndex < startIndex)
                    {
                        Replay(store, region.Values);
                        continue;
                    }
                    if (context.TerminateNext)
                        return;
                    if (!region.CheckEvaluability())
                        continue;

                    // The debugger breaks before a region and shows the entry about to be evaluated;
                    // the handler may end the run there.
                    if (context.BreakNext || context.HasBreakpoint(region))
                        context.RaiseDebugStart(store, Entry.CreateMeta(region.Terms));
                    if (context.TerminateNext)
                        return;
                    EvaluateRegion(region, store, sessionProfile, context);
                    context.RaiseDataTrace(region, store);
                    context.RaiseProgress(region, enumerator.CurrentIndex + 1, regions.Count, watch);

                    if (store.ActionAborted)
                        return;
                }
                action = "done";
            }
            catch (Exception e) when (!(e is ThreadAbortException))
            {
                // The run is over either way; an error thrown here has no region to show on.
            }
            finally
            {
                context.RaiseEvaluation(action);
            }
        }

        static void EvaluateRegion(RegionEvaluable region, Store store, SessionProfile sessionProfile, EvaluationContext context)
        {
            region.SetEvaluationState(true);
            // A region sets these only in some cases, so they are reset to keep them its own.
            store.Action = null;
            store.FractionsTypeNumeric = FractionsType.Default;
            store.Optimization = OptimizationType.Numeric;
            int count = store.Shared.Count;
            try
            {
                region.OnEvaluation(store);
            }
            catch (Exception e) when (!(e is ThreadAbortException))
            {
                SetError(region, e, sessionProfile);
                context.RaiseErrorState(region, true);
            }
            finally
            {
                // The definitions the region made are kept with it, to be replayed by later runs.
                var shared = store.Shared;
                for (int i = count; i < shared.Count; i++)
                    region.Values.Add(shared[i]);
                region.InDate = true;
                region.SetEvaluationState(false);
            }
        }

        /// <summary>
        /// ErrorTerm is the index in Terms of the term that is not defined, found by reference
        /// first and then by value.
        /// </summary>
        static void SetError(RegionEvaluable region, Exception e, SessionProfile sessionProfile)
        {
            var general = e as GeneralException;
            region.ErrorText = general != null ? general.GetErrorText(sessionProfile) : e.Message;
            region.ErrorId = general != null ? general.Error : Errors.Unspecified;

            var notDefined = e as NotDefinedException;
            var terms = region.Terms;
            if (notDefined != null && notDefined.Element != null && terms != null)
            {
                int index = Array.FindIndex(terms, t => ReferenceEquals(t, notDefined.Element));
                region.ErrorTerm = index > -1 ? index : Array.IndexOf(terms, notDefined.Element);
            }
        }

        /// <summary>
        /// Puts saved definitions into a store, in their order (Shared is the store's live list).
        /// </summary>
        internal static void Replay(Store store, IEnumerable<Definition> definitions)
        {
            if (definitions != null)
                store.Shared.AddRange(definitions);
        }
    }
}
