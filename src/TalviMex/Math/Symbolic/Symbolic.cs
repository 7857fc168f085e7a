using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math.Numeric;

namespace TalviMex.Math.Symbolic
{
    public static class Expression
    {
        public static MItem SimplifyEx(Term[] terms, Store store) { throw null; }
    }

    public static class Converter
    {
        public static MItem ToMItem(Entry entry) { throw null; }
    }
}
