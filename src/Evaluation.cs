using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    public class EvaluationContext
    {
        public EvaluationContext(SessionProfile sessionProfile, WorksheetParams parameters) { throw null; }
        public bool BreakNext { set { throw null; } }
        public bool TerminateNext { get; set; }
        public void AddBreakpoint(Term term, bool value) { throw null; }
        public Store CreateStore() { throw null; }
        public event TraceEvaluationData OnDataTrace;
        public event DebugOccuredEventHandler OnDebugStart;
        public event EvaluationEventHandler OnEvaluation;
        public event RegionEvaluationStateEventHandler OnErrorState;
        public event ProgressEventHandler OnProgressChanged;
    }

    public static class Evaluation
    {
        public static void ReEvaluate(List<RegionBase> regions, List<Definition> absoluteDefinitions, int startIndex, int endIndex, bool withTests, SessionProfile sessionProfile, EvaluationContext context) { throw null; }
    }
}
