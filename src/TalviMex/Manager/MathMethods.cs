using System;

namespace TalviMex.Manager
{
    public static class MathMethods
    {
        /// <summary>
        /// A number in the standard view: digits with at most one standard decimal symbol, or the
        /// imaginary unit "i".
        /// </summary>
        public static bool IsNumber(string text)
        {
            return IsNumber(text, GlobalProfile.DecimalSymbolStandard);
        }

        /// <summary>
        /// A number in the user view: digits with at most one of the profile's decimal symbol, or
        /// the imaginary unit "i".
        /// </summary>
        public static bool IsNumber(SessionProfile sessionProfile, string text)
        {
            return IsNumber(text, sessionProfile.DecimalSymbol);
        }

        private static bool IsNumber(string text, char decimalSymbol)
        {
            if (text == "i")
                return true;
            bool digit = false, symbol = false;
            foreach (char c in text ?? "")
            {
                if (c == decimalSymbol && !symbol)
                    symbol = true;
                else if (c >= '0' && c <= '9')
                    digit = true;
                else
                    return false;
            }
            return digit;
        }

        /// <summary>
        /// Binding strength of an operator (at most 11, higher binds tighter). The arguments
        /// separator is 0, and any other text is 12.
        /// </summary>
        public static int Priority(string text, char argumentsSeparator)
        {
            if (text.Length == 1 && text[0] == argumentsSeparator)
                return 0;
            switch (text)
            {
                case "@":
                case "=":
                    return 0;
                case ":":
                    return 1;
                case "|":
                case "¤":
                    return 2;
                case "&":
                    return 3;
                case "≡":
                case "≠":
                case "<":
                case ">":
                case "≤":
                case "≥":
                    return 4;
                case "+":
                case "-":
                case "±":
                case "∓":
                case "$":
                    return 5;
                case "*":
                case "/":
                case "†":
                    return 6;
                case "¬":
                    return 7;
                case "^":
                    return 8;
                case "!":
                    return 9;
                default:
                    return 12;
            }
        }

        /// <summary>
        /// A number or a string ("\"...\"") operand.
        /// </summary>
        public static bool IsTextOrNumber(Term term)
        {
            string text = term.Text;
            return term.Type == TermType.Operand && (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' || IsNumber(text));
        }
    }
}
