using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math.Numeric;

namespace TalviMex.Math
{
    public class Store : ActionContext
    {
        // skeleton-only ctor (src never constructs a Store); Store : ActionContext is required by the cast at Worksheet.cs:2456
        public Store(SessionProfile sessionProfile) : base(sessionProfile) { throw null; }
        public string Action { set { throw null; } }
        public bool ActionAborted { set { throw null; } }
        public FractionsType FractionsTypeNumeric { set { throw null; } }
        public bool IgnoreUnits { set { throw null; } }
        public OptimizationType Optimization { set { throw null; } }
        public StoreScope Scope { get { throw null; } }
        public List<Definition> Shared { get { throw null; } }
        public bool IsDefined(Term term) { throw null; }
        public bool IsDefined(Term term, bool a, bool b, bool c) { throw null; }
        public bool Contains(Term term) { throw null; }
        public bool IsGraphChanged(Store previous) { throw null; }
    }

    public class StoreScope
    {
        public string OutputUnitsSystem { get { throw null; } }
    }

    public class Definition
    {
        public Term Name { get { throw null; } }
        public Term[][] Variables { get { throw null; } }
        public Entry Result { get { throw null; } }
    }

    public static class Decision
    {
        public static TNumber NumericCalculation(Entry entry, Store store) { throw null; }
        public static MItem SymbolicCalculation(Entry entry, Store store) { return Symbolic.Algebra.Calculate(entry, store); }
        public static Entry Preprocessing(Entry entry, Store store) { throw null; }
        public static FunctionsData dataFast;
        public static FunctionsData dataLegacy;
    }

    public class FunctionsData
    {
        public bool Contains(SessionProfile sessionProfile, Term function, out PluginInfo plugin, out TermInfo info, bool standard) { throw null; }
    }

    public interface IPluginHandleEvaluation { }
}
