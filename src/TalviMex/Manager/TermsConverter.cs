using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public static class TermsConverter
    {
        public static string ToString(Term[] terms) { throw null; }
        public static Term[] ToStandard(SessionProfile sessionProfile, Term[] terms, int cursor = -1) { throw null; }
    }
}
