using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TalviMex.Manager
{
    /// <summary>
    /// One element of a postfix expression. Terms compare by value (Text, Type, ArgsCount).
    /// </summary>
    public class Term
    {
        public Term(string text, TermType type, int argsCount)
        {
            this.Text = text;
            this.Type = type;
            this.ArgsCount = argsCount;
        }

        public Term(string text, TermType type) : this(text, type, 0)
        {
        }

        public Term(Term value) : this(value.Text, value.Type, value.ArgsCount)
        {
        }

        // A fresh instance each time: terms are mutable.
        public static Term Empty { get { return new Term("", TermType.Operand, 0); } }

        public string Text { get; set; }
        public TermType Type { get; set; }
        public int ArgsCount { get; }

        public static bool operator ==(Term a, Term b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return a.Text == b.Text && a.Type == b.Type && a.ArgsCount == b.ArgsCount;
        }

        public static bool operator !=(Term a, Term b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as Term;
        }

        public override int GetHashCode()
        {
            return ((this.Text ?? "").GetHashCode() * 31 + (int)this.Type) * 31 + this.ArgsCount;
        }

        public override string ToString()
        {
            return this.Text;
        }
    }

    /// <summary>
    /// Four kinds of term; the files name each kind under several aliases.
    /// </summary>
    public enum TermType : byte
    {
        Operand = 0, Unidentified = 0, Text = 0, Number = 0, Variable = 0,
        Operator = 1, MathOperator = 1, OperatorOrArgSep = 1, IncompleteOperator = 1,
        Function = 2, CommonFunction = 2, FunctionCall = 2,
        Bracket = 3, LeftBracket = 3,
    }

    public enum TermOrigin { Undefined, BuiltIn, Custom }

    /// <summary>
    /// Compares terms by reference, so equal terms at different places stay apart.
    /// </summary>
    public class TermsReferencesComparer : IEqualityComparer<Term>
    {
        public bool Equals(Term x, Term y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(Term obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// Describes a function: its name and the arguments the editor fills in for a new call.
    /// </summary>
    public class TermInfo
    {
        public TermInfo(string text, Term[] defaultArguments)
        {
            this.Text = text;
            this.DefaultArguments = defaultArguments;
        }

        public string Text { get; }
        public Term[] DefaultArguments { get; }
    }
}
