using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    /// <summary>
    /// The tree form of a postfix term array: each entry holds its arguments as Items.
    /// </summary>
    public class Entry
    {
        public Entry() : this("", TermType.Operand)
        {
        }

        public Entry(string text, TermType type, params Entry[] items)
        {
            this.Text = text;
            this.Type = type;
            this.Items = items ?? new Entry[0];
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get { return this.Items.Length; } }
        public Entry[] Items { get; }
        public object Tag { get; set; }

        /// <summary>
        /// The number of entries below this one.
        /// </summary>
        public int RecurseItemsCount
        {
            get
            {
                int count = 0;
                foreach (Entry item in this.Items)
                    count += item.RecurseItemsCount + 1;
                return count;
            }
        }

        /// <summary>
        /// Builds the tree of all terms, "(" included, without tags. Empty input gives null; a
        /// malformed input throws InvalidOperationException.
        /// </summary>
        public static Entry Create(Term[] terms)
        {
            return Build(terms, false);
        }

        /// <summary>
        /// Like Create, but each entry keeps its source term as Tag, and "(" nodes are dropped.
        /// </summary>
        public static Entry CreateMeta(Term[] terms)
        {
            return Build(terms, true);
        }

        private static Entry Build(Term[] terms, bool meta)
        {
            Stack<Entry> stack = new Stack<Entry>();
            foreach (Term term in terms)
            {
                if (meta && term.Type == TermType.Bracket && term.ArgsCount == 1)
                {
                    if (stack.Count == 0)
                        throw new InvalidOperationException("Malformed expression.");
                    continue;
                }
                Entry[] args = new Entry[term.ArgsCount];
                for (int i = args.Length - 1; i >= 0; i--)
                    args[i] = stack.Pop();
                stack.Push(new Entry(term.Text, term.Type, args) { Tag = meta ? term : null });
            }
            if (stack.Count > 1)
                throw new InvalidOperationException("Malformed expression.");
            return stack.Count == 0 ? null : stack.Pop();
        }

        /// <summary>
        /// Inserts the display brackets the tree needs (see NeedsBrackets) and returns true only
        /// when it inserted any. A malformed input gives false.
        /// </summary>
        public static bool TryFixStructure(Term[] terms, out Entry entry)
        {
            try
            {
                entry = Create(terms);
            }
            catch (InvalidOperationException)
            {
                entry = null;
                return false;
            }
            return entry != null && FixStructure(entry);
        }

        private static bool FixStructure(Entry entry)
        {
            bool changed = false;
            for (int i = 0; i < entry.Items.Length; i++)
            {
                changed |= FixStructure(entry.Items[i]);
                if (NeedsBrackets(entry, i, false))
                {
                    entry.Items[i] = new Entry("(", TermType.Bracket, entry.Items[i]);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Whether the operator argument Items[i] of an operator needs brackets. On screen "/" is a
        /// fraction bar and an exponent is raised, so neither needs them; as text (asText) they do.
        /// </summary>
        internal static bool NeedsBrackets(Entry parent, int i, bool asText)
        {
            Entry child = parent.Items[i];
            if (child.Type != TermType.Operator || parent.Type != TermType.Operator)
                return false;
            if (parent.Text == "^")
                return i == 0 || asText;
            int pc = MathMethods.Priority(child.Text, '\0');
            if (parent.ArgsCount == 1)
                return parent.Text == "!" || child.ArgsCount == 2 && pc < MathMethods.Priority("*", '\0');
            if (child.ArgsCount == 1 || parent.Text == "/" && !asText)
                return false;
            int pp = MathMethods.Priority(parent.Text, '\0');
            return pc < pp || pc == pp && i == 1 && (parent.Text == "-" || parent.Text == "/");
        }

        /// <summary>
        /// The tree as new postfix terms.
        /// </summary>
        public List<Term> ToTermsList()
        {
            List<Term> list = new List<Term>();
            this.Collect(list, false);
            return list;
        }

        /// <summary>
        /// The tree's Tag terms in postfix order.
        /// </summary>
        public List<Term> ToTagsList()
        {
            List<Term> list = new List<Term>();
            this.Collect(list, true);
            return list;
        }

        private void Collect(List<Term> list, bool tags)
        {
            foreach (Entry item in this.Items)
                item.Collect(list, tags);
            list.Add(tags ? this.Tag as Term : new Term(this.Text, this.Type, this.ArgsCount));
        }

        public override string ToString()
        {
            return TermsConverter.ToString(this);
        }
    }
}
