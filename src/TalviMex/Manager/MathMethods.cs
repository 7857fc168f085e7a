using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public static class MathMethods
    {
        public static bool IsNumber(string text) { throw null; }
        public static bool IsNumber(SessionProfile sessionProfile, string text) { throw null; }
        public static int Priority(string text, char argumentsSeparator) { throw null; }
        public static bool IsTextOrNumber(Term term) { throw null; }
    }
}
