using System;
using System.Collections.Generic;
using System.Text;

namespace TalviMex.Manager
{
    public static class TermsConverter
    {
        /// <summary>
        /// An infix text of the postfix terms, e.g. "f(x;2)+1". Operands keep their raw text, and
        /// brackets are added where the text needs them. A malformed input gives its texts
        /// joined by spaces.
        /// </summary>
        public static string ToString(Term[] terms)
        {
            Entry entry;
            try
            {
                entry = Entry.Create(terms);
            }
            catch (InvalidOperationException)
            {
                List<string> texts = new List<string>();
                foreach (Term term in terms)
                    texts.Add(term.Text);
                return string.Join(" ", texts);
            }
            return entry == null ? "" : ToString(entry);
        }

        internal static string ToString(Entry entry)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, entry);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, Entry entry)
        {
            if (entry.Type == TermType.Operator && entry.ArgsCount == 2)
            {
                WriteItem(sb, entry, 0);
                sb.Append(entry.Text);
                WriteItem(sb, entry, 1);
            }
            else if (entry.Type == TermType.Operator && entry.ArgsCount == 1)
            {
                if (entry.Text != "!")
                    sb.Append(entry.Text);
                WriteItem(sb, entry, 0);
                if (entry.Text == "!")
                    sb.Append(entry.Text);
            }
            else if (entry.Type == TermType.Bracket || entry.ArgsCount > 0)
            {
                // A "(" term shows only its brackets; a function shows its name first.
                if (entry.Type != TermType.Bracket)
                    sb.Append(entry.Text);
                sb.Append('(');
                for (int i = 0; i < entry.ArgsCount; i++)
                {
                    if (i > 0)
                        sb.Append(';');
                    Write(sb, entry.Items[i]);
                }
                sb.Append(')');
            }
            else
                sb.Append(entry.Text);
        }

        private static void WriteItem(StringBuilder sb, Entry entry, int i)
        {
            bool brackets = Entry.NeedsBrackets(entry, i, true);
            if (brackets)
                sb.Append('(');
            Write(sb, entry.Items[i]);
            if (brackets)
                sb.Append(')');
        }

        /// <summary>
        /// Copies the terms of the user view into the standard view: number operands get the
        /// standard decimal symbol instead of the profile's.
        /// </summary>
        public static Term[] ToStandard(SessionProfile sessionProfile, Term[] terms, int cursor = -1)
        {
            Term[] result = new Term[terms.Length];
            char symbol = sessionProfile.DecimalSymbol, standard = GlobalProfile.DecimalSymbolStandard;
            for (int i = 0; i < terms.Length; i++)
            {
                result[i] = new Term(terms[i]);
                if (symbol != standard && terms[i].Type == TermType.Operand && MathMethods.IsNumber(sessionProfile, terms[i].Text))
                    result[i].Text = terms[i].Text.Replace(symbol, standard);
            }
            return result;
        }
    }
}
