/*
 * Gives each built-in function name a single spelling as a read-only property. SessionProfile
 * builds its built-in function list from several of them, and GlobalProfile.IsResizableFunction
 * compares against Mat and Line.
 */
namespace TalviMex.Manager
{
    /// <summary>
    /// Names of the built-in functions that the control refers to.
    /// </summary>
    public static class Functions
    {
        public static string Diff { get { return "diff"; } }
        public static string El { get { return "el"; } }
        public static string For { get { return "for"; } }
        public static string Int { get { return "int"; } }
        public static string Line { get { return "line"; } }
        /// <summary>
        /// One of the two names that IsResizableFunction treats as resizable.
        /// </summary>
        public static string Mat { get { return "mat"; } }
        public static string Nthroot { get { return "nthroot"; } }
        public static string Product { get { return "product"; } }
        public static string Random { get { return "random"; } }
        public static string Sqrt { get { return "sqrt"; } }
        public static string Sum { get { return "sum"; } }
        public static string Transpose { get { return "transpose"; } }
    }
}
