using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    /// <summary>
    /// Answer format. MathRegion writes Decimals/Off/Simple/None, Worksheet writes Basic ("=/"),
    /// Decimal ("=_") and Default ("="): Basic is Simple, Decimal is Decimals, Default means
    /// "no override" (the profile's choice).
    /// </summary>
    public enum FractionsType { Decimals = 0, Decimal = 0, Off = 1, Simple = 2, Basic = 2, None = 3, Default = 4 }

    public enum OptimizationType { Numeric, Symbolic, Simple }

    public enum Errors
    {
        Unspecified, E239, E278, ErrorDrawingRegion, FileDoesNotExist, FileNotFound, InvalidHexCharacter, ThreadCancel,
        NotDefined, IncompleteExpression, UnitsMismatch, ArgumentsCount, InvalidArgument, DimensionsMismatch,
        NotSquareMatrix, SingularMatrix, IndexOutOfRange, NoSolution, InvalidDefinition, NotNumber
    }

    public enum ErrorSubCategories { SaveError, SaveFailed }

    public class GeneralException : Exception
    {
        static readonly string[] texts =
        {
            "Unspecified error", "Select a part of a math region first", "Select exactly one variable",
            "The region cannot be drawn", "The file does not exist: ", "File not found: ", "Invalid hexadecimal character",
            "The calculation was cancelled", "Not defined", "The expression is incomplete", "The units do not match",
            "Wrong number of arguments", "Invalid argument", "The matrix dimensions do not match",
            "The matrix is not square", "The matrix is singular", "Index out of range", "No solution found",
            "Invalid definition", "The value is not a number"
        };

        public GeneralException(Errors error) : base(texts[(int)error])
        {
            this.Error = error;
        }

        public Errors Error { get; private set; }

        public string GetErrorText(SessionProfile sessionProfile)
        {
            var nd = this as NotDefinedException;
            return GetErrorText(sessionProfile, this.Error) + (nd != null && nd.Element != null ? ": " + nd.Element.Text : "");
        }

        /// <summary>
        /// The current language's error string for the id, or the built-in English text.
        /// </summary>
        public static string GetErrorText(SessionProfile sessionProfile, Errors error)
        {
            var strings = sessionProfile?.CurrentLanguage?.StringsErrors;
            int i = (int)error;
            if (strings != null && i < strings.Length && !string.IsNullOrEmpty(strings[i]))
                return strings[i];
            return texts[i];
        }
    }

    /// <summary>
    /// An undefined name or function; Element is the term of the expression that names it.
    /// </summary>
    public class NotDefinedException : GeneralException
    {
        public NotDefinedException(Term element) : base(Errors.NotDefined)
        {
            this.Element = element;
        }

        public Term Element { get; private set; }

        public override string Message
        {
            get { return base.Message + ": " + (Element == null ? "" : Element.Text); }
        }
    }
}
