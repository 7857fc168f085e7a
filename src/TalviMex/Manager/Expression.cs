using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class Expression
    {
        public static Term[][] Split(Term[] terms, int index) { throw null; }
        public static Term[][] Split(Term[] terms, int index, out int count) { throw null; }
        public static int IndexOf(Term[] terms, Term[] what) { throw null; }
        public static int IndexOf(Term[] terms, Term[] what, int startIndex) { throw null; }
        public static IEnumerable<Term> GeneratesDefinitionExpression(Term name, Term[][] variables, Entry result) { throw null; }
    }
}
