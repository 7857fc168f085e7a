/*
 * Rearranges an equation's terms so the expression around the cursor term can be broken at an
 * operator. Terms arrive in postfix order and are rebuilt into an Entry tree, with each node
 * tagged by its Term. A chain of sums and differences is flattened into operands, and the operands
 * are regrouped into a left part up to the cursor and a right part after it. The tree is then
 * written back to postfix through ToTagsList.
 */
namespace TalviMex.Control
{
    using TalviMex.Manager;
	using System.Collections.Generic;
    using System;

    internal class EquationBreaking : Entry
    {
        /// <summary>
        /// Treats the terms as postfix: each term pops its argument count from the stack, filling
        /// args from the end, so "a b +" gives +(a, b). An empty sequence returns null; if several
        /// entries remain, only the top one is returned.
        /// </summary>
        public static Entry CreateMetaWithParenthesis(IEnumerable<Term> value)
        {
            Stack<Entry> stack = new Stack<Entry>();
            foreach(Term term in value)
            {
               Entry[] args = new Entry[term.ArgsCount];
               for (int i = args.Length - 1; i >= 0; i--)
                args[i] = stack.Pop();
               stack.Push(new Entry(term.Text, term.Type, args) { Tag = term });
            }
            if (stack.Count == 0)
                return null;
            return stack.Pop();
        }

        /// <summary>
        /// Matches by reference and returns terms.Length when the term is absent.
        /// </summary>
        public static int GetTermIndex(Term[] terms, object term)
        {
            int i = 0;
            for (; i < terms.Length; i++)
            {
                if (object.ReferenceEquals(terms[i], term))
                    break;
            }
            return i;
        }

        private class EntryMeta
        {
            public Entry Item;
            public Entry Parent;

            public override string ToString()
            {
                return this.Item.ToString();
            }
        }

        /// <summary>
        /// Weight 2 is the top level, 1 is inside a sum, and 0 keeps the entry whole. For a + b -
        /// c, a and b are listed with parent "+"; then c, whose parent is the "-", merges into the
        /// previous item. The list becomes [a, b - c].
        /// </summary>
        private static void AnalyzeEquation(Entry entry, List<EntryMeta> list, int weight, Entry parent)
        {
            if(weight > 0 && entry.Text == "+" && entry.ArgsCount == 2)
            {
                AnalyzeEquation(entry.Items[0], list, 1, entry);
                AnalyzeEquation(entry.Items[1], list, 1, entry);
                return;
            }
            else if(weight > 0 && entry.Text == "-" && entry.ArgsCount == 2)
            {
                AnalyzeEquation(entry.Items[0], list, 1, parent);
                AnalyzeEquation(entry.Items[1], list, 0, entry);
                return;
            }
            else if((weight > 1 || parent.Text == "*") && entry.Text == "*" && entry.ArgsCount == 2)
            {
                AnalyzeEquation(entry.Items[0], list, 0, entry);
                AnalyzeEquation(entry.Items[1], list, 0, entry);
                return;
            }
            else if(parent.Text == "-" && parent.ArgsCount == 2 && list.Count > 0 && list[list.Count - 1].Parent.Text == "+")
            {
                // The merged item keeps the "-" term as its tag, so the break can later land on
                // it.
                list[list.Count - 1].Item = new Entry(parent.Text, parent.Type, list[list.Count - 1].Item, entry){ Tag = parent.Tag };
                return;
            }
            else
                list.Add(new EntryMeta(){ Item = entry, Parent = parent });
        }

        /// <summary>
        /// The parent is checked only at the first level; children are searched without their
        /// parent.
        /// </summary>
        private static bool CheckIfContainsTag(Entry entry, Entry parent, Term tag)
        {
            if (object.ReferenceEquals(entry.Tag, tag))
                return true;
            if((parent != null) && object.ReferenceEquals(parent.Tag, tag))
                return true;
            foreach(Entry item in entry.Items)
            {
                if(CheckIfContainsTag(item, null, tag))
                    return true;
            }
            return false;
        }

        public static Term[] Reorganize(Term[] terms, Term currentTerm, out Term breakTerm)
        {
            Entry cntnr = CreateMetaWithParenthesis(terms);
            Entry body = cntnr;

            List<EntryMeta> list = new List<EntryMeta>();

            // A cursor on the "=" or on its right side breaks at the "=" itself and leaves the
            // terms unchanged.
            if(body.Text == "=")
            {
                if(CheckIfContainsTag(body.Items[1], body, currentTerm))
                {
                    breakTerm = (Term)body.Tag;
                    return terms;
                }
                body = body.Items[0];
            }

            if(body.Text == ":")
            {
                // A cursor on the left side of a top-level ":" breaks at the ":"; otherwise the
                // analysis continues on its right side.
                if(cntnr == body && CheckIfContainsTag(body.Items[0], body, currentTerm))
                {
                    breakTerm = (Term)body.Tag;
                    return terms;
                }
                body = body.Items[1];
            }

            AnalyzeEquation(body, list, 2, body);

            int index = -1;

            int i = -1;
            foreach(EntryMeta em in list)
            {
                i++;
                if(CheckIfContainsTag(em.Item, em.Parent, currentTerm))
                {
                    index = i;
                    break;
                }
            }

            // With no operand holding the cursor, or fewer than two operands, there is no break
            // point and breakTerm is null.
            if(index == -1 || list.Count < 2)
            {
                breakTerm = null;
                return terms;
            }

            i = -1;
            Entry lhs, rhs;
            lhs = rhs = null;
            // Holds the distinct parent operators; folding removes those it uses, and the first
            // one left joins the two halves.
            List<Entry> k = new List<Entry>();
            foreach(EntryMeta em in list)
            {
                if(!k.Contains(em.Parent))
                    k.Add(em.Parent);
            }
            // For a + b + c with the cursor on b, the list is [a, b] under the inner "+" and [c]
            // under the outer one. This folds to lhs = a + b and rhs = c, joined by the outer "+",
            // which becomes breakTerm.
            foreach(EntryMeta em in list)
            {
                i++;

                if(lhs == null)
                    lhs = em.Item;
                else if(i <= index)
                {
                    lhs = new Entry(em.Parent.Text, em.Parent.Type, lhs, em.Item){ Tag = em.Parent.Tag };
                    k.Remove(em.Parent);
                }
                else if(rhs == null)
                    rhs = em.Item;
                else
                {
                    rhs = new Entry(em.Parent.Text, em.Parent.Type, rhs, em.Item){ Tag = em.Parent.Tag };
                    k.Remove(em.Parent);
                }
            }

            Entry c;
            if(rhs == null)
                c = lhs;
            else
            {
                Entry z = k.Count > 0 ? k[0] : body;
                c = new Entry(z.Text, z.Type, lhs, rhs){ Tag = z.Tag };
            }

            body = cntnr;

            int m = -1;

            Entry head = body;
            Entry last = null;

            if(head.Text == "=")
            {
                last = head;
                head = head.Items[0];
                m = 0;
            }

            if(head.Text == ":")
            {
                last = head;
                head = head.Items[1];
                m = 1;
            }

            if(m > -1)
                last.Items[m] = c;
            else
                body = c;

            breakTerm = (Term)c.Tag;

            return body.ToTagsList().ToArray();
        }

        /// <summary>
        /// A non-empty index list is cleared and returned unchanged, so a second call removes the
        /// break. watch[0] is the cursor's term index and is updated to its new position after
        /// reordering.
        /// </summary>
        public static Term[] BreakEquation(List<int> indeces, Term[] terms, int[] watch)
        {
            if(indeces.Count > 0)
            {
                indeces.Clear();
                return terms;
            }

            Term breakTerm;
            Term currentTerm = terms[watch[0]];
            terms = Reorganize(terms, currentTerm, out breakTerm);
            if(breakTerm == null)
            {
                Entry cntnr = CreateMetaWithParenthesis(terms);
                Entry body = cntnr;

                if(body.Text == "=")
                    body = body.Items[0];

                if(body.Text == ":")
                    body = body.Items[1];

                // Without a break point the break falls back to the root operator of the body,
                // past any "=" and ":".
                breakTerm = (Term)body.Tag;
            }

            watch[0] = GetTermIndex(terms, currentTerm);
            int index = GetTermIndex(terms, breakTerm);
            if (!indeces.Contains(index))
                indeces.Add(index);

            return terms;
        }
    }
}
