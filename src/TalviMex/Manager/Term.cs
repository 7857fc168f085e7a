using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class Term
    {
        public Term(string text, TermType type, int argsCount) { throw null; }
        public Term(string text, TermType type) { throw null; }
        public Term(Term value) { throw null; }
        public static Term Empty { get { throw null; } }
        public string Text { get; set; }
        public TermType Type { get; set; }
        public int ArgsCount { get { throw null; } }
        // semantic requirement: src compares terms with ==/!= against freshly built Terms
        public static bool operator ==(Term a, Term b) { throw null; }
        public static bool operator !=(Term a, Term b) { throw null; }
        public override bool Equals(object obj) { throw null; }
        public override int GetHashCode() { throw null; }
    }

    // four vocabularies for the same term kinds are used across src files - see gaps.md (TermType) before assigning values
    public enum TermType
    {
        Operand, Operator, Function, Bracket, Number,
        Unidentified, MathOperator, CommonFunction, LeftBracket, OperatorOrArgSep,
        Text, FunctionCall, IncompleteOperator, Variable,
    }

    public enum TermOrigin { Undefined, BuiltIn, Custom }

    public class TermsReferencesComparer : IEqualityComparer<Term>
    {
        public TermsReferencesComparer() { throw null; }
        public bool Equals(Term x, Term y) { throw null; }
        public int GetHashCode(Term obj) { throw null; }
    }

    public class TermInfo
    {
        public TermInfo(string text, Term[] defaultArguments)
        {
            this.Text = text;
            this.DefaultArguments = defaultArguments;
        }

        public string Text { get; private set; }
        public Term[] DefaultArguments { get; private set; }
    }
}
