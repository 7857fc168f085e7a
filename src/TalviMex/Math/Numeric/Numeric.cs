using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    public static class Expression
    {
        public static TNumber Calculate(Term[] terms, ActionContext context) { throw null; }
    }

    public class TNumber
    {
        public BaseEntry obj;
        public static TNumber operator *(TNumber a, TNumber b) { throw null; }
    }

    public abstract class BaseEntry
    {
        public MItem Units { get; set; }
        public Term[] ToTerms() { throw null; }
        public Term[] ToTerms(int decimalPlaces, int exponentialThreshold, FractionsType fractionsType, bool trailingZeros, bool significantDigits, MidpointRounding rounding) { throw null; }
    }

    public class TMatrix : BaseEntry
    {
        public TMatrix(TNumber[,] unit) { throw null; }
        public TNumber[,] unit;
    }

    public class TDouble : BaseEntry
    {
        public bool isText;
    }
}
