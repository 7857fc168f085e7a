using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    public class MItem
    {
        public MItem(string text) { throw null; }
        public MItem(int value) { throw null; }
        public MItem(MItem[] items, string text, TermType type, TermOrigin origin, bool negative, bool inverse, bool flag) { throw null; }
        public static MItem Create(MItem value) { throw null; }
        public string Text { get { throw null; } }
        public TermType Type { get { throw null; } }
        public int ArgsCount { get { throw null; } }
        public MItem[] Items { get { throw null; } }
        public TermOrigin Origin { get { throw null; } }
        public bool Negative { get { throw null; } }
        public bool Inverse { get { throw null; } }
        public double ToDouble() { throw null; }
        public Term[] ToTerms() { throw null; }
        public List<Term> ToTermsList() { throw null; }
        public bool ContainsVariable(List<MItem> variables) { throw null; }
        public void GetVariablesList(ref List<MItem> list) { throw null; }
        public static MItem operator *(MItem a, MItem b) { throw null; }
        public static MItem operator /(MItem a, MItem b) { throw null; }
    }

    public static class Constants
    {
        public static MItem One { get { throw null; } }
        public static MItem OneCopy { get { throw null; } }
    }
}
