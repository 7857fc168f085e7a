using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public static class Functions
    {
        public static string Diff { get { throw null; } }
        public static string El { get { throw null; } }
        public static string For { get { throw null; } }
        public static string Int { get { throw null; } }
        public static string Line { get { throw null; } }
        public static string Mat { get { throw null; } }
        public static string Nthroot { get { throw null; } }
        public static string Product { get { throw null; } }
        public static string Random { get { throw null; } }
        public static string Sqrt { get { throw null; } }
        public static string Sum { get { throw null; } }
        public static string Transpose { get { throw null; } }
    }
}
