/*
 * Holds the number-formatting settings and language used while a file is parsed. The formatting
 * values come from the session profile when its NumbersOutputFormatDisambiguation entry is
 * CurrentPreset, and from fixed defaults otherwise.
 */
using System;
using TalviMex.Manager;
using TalviMex.Math;


namespace TalviMex.Control {
	/// <summary>
	/// A class used to retain the working environment variables for parsing a file.
	/// </summary>
	public class FileParsingContext : ActionContext {
		public int DecimalPlaces { get; set; }
		public int ExponentialThreshold { get; set; }
		public bool TrailingZeros { get; set; }
        public bool SignificantDigitsMode { get; set; }
		public MidpointRounding Rounding { get; set; }
		public FractionsType FractionType { get; set; }
        public string Language { get; set; }
        public Version Version { get; set; }

        public FileParsingContext(SessionProfile sessionProfile)
            : base (sessionProfile)
        {
            // Only the exact string "CurrentPreset" copies the profile's formatting. Any other
            // value leads to the fixed defaults below.
            if (sessionProfile["NumbersOutputFormatDisambiguation"] == "CurrentPreset")
            {
                DecimalPlaces = sessionProfile.DecimalPlaces;
                ExponentialThreshold = sessionProfile.ExponentialThreshold;
                TrailingZeros = sessionProfile.TrailingZeros;
                SignificantDigitsMode = sessionProfile.SignificantDigits;
                Rounding = sessionProfile.RoundingMode;
            }
            else
            {
                // The defaults are four decimal places, an exponential threshold of 5, no trailing
                // zeros, decimal places rather than significant digits, and round-half-to-even, so
                // a midpoint such as 2.5 rounds to 2.
                DecimalPlaces = 4;
                ExponentialThreshold = 5;
                TrailingZeros = false;
                SignificantDigitsMode = false;
                Rounding = MidpointRounding.ToEven;
            }

            // The language is read from the profile in both branches. Version always starts as new
            // Version(), which is 0.0.
            Language = sessionProfile.CurrentLanguage.Abbr;
            Version = new Version();
        }
	}
}
