/*
 * Models symbolic expressions and unit expressions as immutable trees of MItem nodes. Each node
 * holds its text, term type and child items, with negation and reciprocal kept as flags rather
 * than as separate nodes. A tree flattens to postfix Terms for display, or to a key string used
 * for identity and ordering. Arithmetic and numeric reading go through Algebra. Variables are
 * collected and matched by their text alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// A node of a symbolic expression (also used for units). Operands have no items; operators and
    /// functions have their arguments in Items. Negative negates the node, Inverse takes its
    /// reciprocal. Equality is by value.
    /// </summary>
    public class MItem
    {
        /// <summary>
        /// Shared by every node built with null items, so Items is never null and no loop over it
        /// needs a null check.
        /// </summary>
        static readonly MItem[] noItems = new MItem[0];

        public MItem(string text) : this(null, text, TermType.Operand, TermOrigin.Undefined, false, false, false)
        {
        }
        /// <summary>
        /// Takes the absolute value as a long so int.MinValue does not overflow, and moves the sign
        /// into Negative; for example -5 gives Text "5" with Negative set.
        /// </summary>
        public MItem(int value) : this(null, System.Math.Abs((long)value).ToString(CultureInfo.InvariantCulture),
            TermType.Operand, TermOrigin.Undefined, value < 0, false, false)
        {
        }
        public MItem(MItem[] items, string text, TermType type, TermOrigin origin, bool negative, bool inverse, bool flag)
        {
            // A null array becomes the shared empty array, so an operand always reports ArgsCount
            // 0.
            this.Items = items ?? noItems;
            this.Text = text;
            this.Type = type;
            this.Origin = origin;
            this.Negative = negative;
            this.Inverse = inverse;
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public static MItem Create(MItem value)
        {
            // Copies each child recursively, so the copy shares no item array with the source;
            // Origin and both flags are kept.
            var items = new MItem[value.Items.Length];
            for (int i = 0; i < items.Length; i++)
                items[i] = Create(value.Items[i]);
            return new MItem(items, value.Text, value.Type, value.Origin, value.Negative, value.Inverse, false);
        }

        public string Text { get; private set; }
        public TermType Type { get; private set; }
        public int ArgsCount { get { return Items.Length; } }
        public MItem[] Items { get; private set; }
        public TermOrigin Origin { get; private set; }
        public bool Negative { get; private set; }
        public bool Inverse { get; private set; }

        /// <summary>
        /// The numeric value; throws when the item holds a name.
        /// </summary>
        public double ToDouble()
        {
            Num value;
            // Evaluates the whole tree with the third argument set and accepts only a constant
            // result; otherwise the node's Text becomes the exception message.
            if (!Algebra.Eval(this, null, true).IsConstant(out value))
                throw new InvalidOperationException(Text);
            return value.Value;
        }

        public Term[] ToTerms()
        {
            return ToTermsList().ToArray();
        }

        /// <summary>
        /// The postfix terms: items, then the node; a negative node is followed by a unary "-", an
        /// inverse one is written as "1 node /".
        /// </summary>
        public List<Term> ToTermsList()
        {
            var list = new List<Term>();
            AddTerms(list);
            return list;
        }

        void AddTerms(List<Term> list)
        {
            // A leading "1" for an inverse node lets the closing "/" divide it by the node; for an
            // inverse negative x this writes "1 x - /", that is 1/(-x).
            if (Inverse)
                list.Add(new Term("1", TermType.Operand, 0));
            foreach (var item in Items)
                item.AddTerms(list);
            list.Add(new Term(Text, Type, Items.Length));
            if (Negative)
                list.Add(new Term("-", TermType.Operator, 1));
            if (Inverse)
                list.Add(new Term("/", TermType.Operator, 2));
        }

        /// <summary>
        /// A name: an operand that is not a number.
        /// </summary>
        internal bool IsName
        {
            get
            {
                Num n;
                // Any operand whose text Num.TryParse rejects counts as a name, so "x" is a name
                // and "2" is not.
                return Type == TermType.Operand && !Num.TryParse(Text, out n);
            }
        }

        public bool ContainsVariable(List<MItem> variables)
        {
            // Matches on Text alone, so -x or 1/x still contain x; the search then recurses
            // through every child.
            if (IsName)
                foreach (var v in variables)
                    if (v.Text == Text)
                        return true;
            foreach (var item in Items)
                if (item.ContainsVariable(variables))
                    return true;
            return false;
        }

        public void GetVariablesList(ref List<MItem> list)
        {
            if (list == null)
                list = new List<MItem>();
            // Creates the list when it is null and skips a name already present; the added entry
            // is a bare new MItem holding only the text, without sign, inverse or origin.
            if (IsName && !list.Exists(v => v.Text == Text))
                list.Add(new MItem(Text));
            foreach (var item in Items)
                item.GetVariablesList(ref list);
        }

        public static MItem operator *(MItem a, MItem b)
        {
            // Evaluates both sides, multiplies them and simplifies, so the result is always a new
            // tree and neither operand changes.
            return Algebra.Simplify(Algebra.Eval(a, null, false).Mul(Algebra.Eval(b, null, false)));
        }

        public static MItem operator /(MItem a, MItem b)
        {
            return Algebra.Simplify(Algebra.Eval(a, null, false).Div(Algebra.Eval(b, null, false)));
        }

        public static bool operator ==(MItem a, MItem b)
        {
            if (ReferenceEquals(a, b))
                return true;
            // Casting to object keeps these null checks from calling this operator again.
            if ((object)a == null || (object)b == null)
                return false;
            return a.Equals(b);
        }

        public static bool operator !=(MItem a, MItem b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            var b = obj as MItem;
            // Compares text, type, both flags and the child count, then each child in order;
            // Origin plays no part in equality.
            if ((object)b == null || b.Text != Text || b.Type != Type || b.Negative != Negative ||
                b.Inverse != Inverse || b.Items.Length != Items.Length)
                return false;
            for (int i = 0; i < Items.Length; i++)
                if (!Items[i].Equals(b.Items[i]))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Built only from Text and the child count, both of which Equals compares, so equal
            // items always get equal hashes.
            return (Text ?? "").GetHashCode() ^ Items.Length;
        }

        public override string ToString()
        {
            return TermsConverter.ToString(ToTerms());
        }

        /// <summary>
        /// The postfix form as text, e.g. "x 2 ^(2)": the identity and ordering key of the algebra.
        /// </summary>
        internal string Key
        {
            get
            {
                var sb = new StringBuilder();
                AppendKey(sb);
                return sb.ToString();
            }
        }

        void AppendKey(StringBuilder sb)
        {
            // Mirrors AddTerms, but writes the argument count after each non-operand, so "x 2
            // ^(2)" and "x -(1)" stay distinct keys.
            if (Inverse)
                sb.Append("1 ");
            foreach (var item in Items)
            {
                item.AppendKey(sb);
                sb.Append(' ');
            }
            sb.Append(Text);
            if (Type != TermType.Operand)
                sb.Append('(').Append(Items.Length).Append(')');
            if (Negative)
                sb.Append(" -(1)");
            if (Inverse)
                sb.Append(" /(2)");
        }
    }

    public static class Constants
    {
        /// <summary>
        /// This exact instance is what BaseEntry.Units returns for no units, and UnitSet.Parse
        /// recognises it by reference, so it must never be mutated.
        /// </summary>
        static readonly MItem one = new MItem(1);

        /// <summary>
        /// The shared dimensionless unit; never change it, use OneCopy for a new one.
        /// </summary>
        public static MItem One { get { return one; } }
        public static MItem OneCopy { get { return new MItem(1); } }
    }
}
