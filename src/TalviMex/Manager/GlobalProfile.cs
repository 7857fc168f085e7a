using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TalviMex.Manager
{
    /// <summary>Settings shared by every worksheet of the application.</summary>
    public static class GlobalProfile
    {
        static readonly Language[] availableLanguages = { Language.English };
        static readonly AssemblyInfo info = new AssemblyInfo("TalviMex", new Version(1, 0, 0, 0), new Guid("3C1E7E52-6A0B-4F47-9D3E-2B9B5D7A41C0"));
        static readonly List<PluginInfo> plugins = new List<PluginInfo>();
        static readonly string[] fatalErrors = GetFatalErrors();
        // A special character code in a name: four hex digits between backslashes.
        const string Code = @"\\[0-9A-Fa-f]{4}\\";

        static string[] GetFatalErrors()
        {
            var result = new string[Enum.GetValues(typeof(ErrorSubCategories)).Length];
            result[(int)ErrorSubCategories.SaveError] = "The worksheet could not be saved to {0}.";
            result[(int)ErrorSubCategories.SaveFailed] = "The worksheet could not be saved.";
            return result;
        }

        public static Language[] AvailableLanguages { get { return availableLanguages; } }
        /// <summary>The worksheet grid step, in unscaled units.</summary>
        public static int CanvasGridSize { get { return 10; } }
        public static char DecimalSymbolStandard { get { return '.'; } }
        /// <summary>The optimization a math region starts with.</summary>
        public static OptimizationType DefinitionOptimization { get { return OptimizationType.Numeric; } }
        /// <summary>Format strings indexed by ErrorSubCategories.</summary>
        public static string[] FatalErrors { get { return fatalErrors; } }
        /// <summary>The fraction display a new answer starts with.</summary>
        public static FractionsType FractionsTypeNumeric { get { return FractionsType.Decimals; } }

        /// <summary>Snaps a coordinate down to the grid, e.g. 27 gives 20.</summary>
        public static int Grider(int value)
        {
            return value / CanvasGridSize * CanvasGridSize;
        }

        public static AssemblyInfo Info { get { return info; } }
        public static bool IsAltKeyPressed { get; set; }
        public static bool IsCtrlKeyPressed { get; set; }
        public static bool IsShiftKeyPressed { get; set; }
        public static bool IsDynamicAssistance { get { return true; } }

        /// <summary>
        /// Whether the function keeps its row and column counts as the last two (hidden)
        /// arguments, so the editor can grow and shrink it.
        /// </summary>
        public static bool IsResizableFunction(string name)
        {
            return name == Functions.Mat || name == Functions.Line;
        }

        public static bool IsWebApplication { get { return false; } }
        public static PlatformType Platform { get { return PlatformType.Android; } }
        /// <summary>Every plug-in known to the application; the host adds its own.</summary>
        public static List<PluginInfo> Plugins { get { return plugins; } }

        /// <summary>
        /// Shows each special character code (four hex digits between backslashes, as the editor
        /// stores it) as its character, and replaces the characters a font cannot show (control
        /// characters) with a box.
        /// </summary>
        public static string ReplaceUnicodeChars(string text)
        {
            char[] chars = Regex.Replace(text, Code, m => ((char)Convert.ToInt32(m.Value.Substring(1, 4), 16)).ToString()).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (char.IsControl(chars[i]))
                    chars[i] = '\u25A1';
            return new string(chars);
        }

        /// <summary>The stand-in screen draws one unit as one pixel.</summary>
        public static int ScreenFactorAccept(int value)
        {
            return value;
        }

        public static float ScreenFactorAccept(float value)
        {
            return value;
        }

        public static int ScrollBarWidth { get { return 16; } }

        /// <summary>
        /// Splits text into the parts a cursor steps over: one per character, except that a
        /// surrogate pair, a letter with its combining marks or a special character code stays
        /// one part. realPosition is the length of the text in chars.
        /// </summary>
        public static List<string> SplitUnicodeText(SessionProfile sessionProfile, string text, out int realPosition)
        {
            var result = new List<string>();
            // Split keeps the codes it splits at: they are the odd pieces.
            string[] pieces = Regex.Split(text ?? string.Empty, "(" + Code + ")");
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i % 2 == 1)
                {
                    result.Add(pieces[i]);
                    continue;
                }
                TextElementEnumerator parts = StringInfo.GetTextElementEnumerator(pieces[i]);
                while (parts.MoveNext())
                    result.Add(parts.GetTextElement());
            }
            realPosition = text == null ? 0 : text.Length;
            return result;
        }
    }

    public enum PlatformType { Pocket, Android }

    public static class TalviMexColors
    {
        public static Color RegularText { get { return Color.Black; } }
        public static Color ErrorEntry { get { return Color.Red; } }
    }
}
