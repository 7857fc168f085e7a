using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public enum FractionsType { Decimals, Off, Simple, None, Basic, Decimal, Default }
    public enum OptimizationType { Numeric, Symbolic, Simple }

    public enum Errors { Unspecified, E239, E278, ErrorDrawingRegion, FileDoesNotExist, FileNotFound, InvalidHexCharacter, ThreadCancel }
    public enum ErrorSubCategories { SaveError, SaveFailed }

    public class GeneralException : Exception
    {
        public GeneralException(Errors error) { throw null; }
        public string GetErrorText(SessionProfile sessionProfile) { throw null; }
        public static string GetErrorText(SessionProfile sessionProfile, Errors error) { throw null; }
    }

    public class NotDefinedException : Exception
    {
        public Term Element { get { throw null; } }
    }

    // ---------------------------------------------------------------- plugins
}
