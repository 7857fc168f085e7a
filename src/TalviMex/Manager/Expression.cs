using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    /// <summary>
    /// Helpers on postfix term arrays.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// The argument subtrees of terms[index], in order.
        /// </summary>
        public static Term[][] Split(Term[] terms, int index)
        {
            int count;
            return Split(terms, index, out count);
        }

        /// <summary>
        /// As Split; count is the number of terms in all the arguments together, so the first
        /// argument starts at index - count.
        /// </summary>
        public static Term[][] Split(Term[] terms, int index, out int count)
        {
            Term[][] parts = new Term[terms[index].ArgsCount][];
            int end = index;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                // Walks back until this argument's terms have consumed all their own operands.
                int start = end - 1;
                for (int need = terms[start].ArgsCount; need > 0; need += terms[start].ArgsCount - 1)
                    start--;
                parts[i] = new Term[end - start];
                Array.Copy(terms, start, parts[i], 0, end - start);
                end = start;
            }
            count = index - end;
            return parts;
        }

        public static int IndexOf(Term[] terms, Term[] what)
        {
            return IndexOf(terms, what, 0);
        }

        /// <summary>
        /// The first index from startIndex on whose term equals any of what, or -1.
        /// </summary>
        public static int IndexOf(Term[] terms, Term[] what, int startIndex)
        {
            for (int i = System.Math.Max(startIndex, 0); i < terms.Length; i++)
            {
                if (Array.IndexOf(what, terms[i]) != -1)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The postfix terms of "name:result", or of "name(variables):result" when there are
        /// variables.
        /// </summary>
        public static IEnumerable<Term> GeneratesDefinitionExpression(Term name, Term[][] variables, Entry result)
        {
            List<Term> list = new List<Term>();
            if (variables != null && variables.Length > 0)
            {
                foreach (Term[] variable in variables)
                    foreach (Term term in variable)
                        list.Add(new Term(term));
                list.Add(new Term(name.Text, TermType.Function, variables.Length));
            }
            else
                list.Add(new Term(name.Text, TermType.Operand, 0));
            list.AddRange(result.ToTermsList());
            list.Add(new Term(":", TermType.Operator, 2));
            return list;
        }
    }
}
