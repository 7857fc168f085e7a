using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public static class GlobalProfile
    {
        public static Language[] AvailableLanguages { get { throw null; } }
        public static int CanvasGridSize { get { throw null; } }
        public static char DecimalSymbolStandard { get { throw null; } }
        public static OptimizationType DefinitionOptimization { get { throw null; } }
        public static string[] FatalErrors { get { throw null; } }
        public static FractionsType FractionsTypeNumeric { get { throw null; } }
        public static int Grider(int value) { throw null; }
        public static AssemblyInfo Info { get { throw null; } }
        public static bool IsAltKeyPressed { get; set; }
        public static bool IsCtrlKeyPressed { get; set; }
        public static bool IsShiftKeyPressed { get; set; }
        public static bool IsDynamicAssistance { get { throw null; } }
        public static bool IsResizableFunction(string name) { throw null; }
        public static bool IsWebApplication { get { throw null; } }
        public static PlatformType Platform { get { throw null; } }
        public static List<PluginInfo> Plugins { get { throw null; } }
        public static string ReplaceUnicodeChars(string text) { throw null; }
        public static int ScreenFactorAccept(int value) { throw null; }
        public static float ScreenFactorAccept(float value) { throw null; }
        public static int ScrollBarWidth { get { throw null; } }
        public static List<string> SplitUnicodeText(SessionProfile sessionProfile, string text, out int realPosition) { throw null; }
    }

    public enum PlatformType { Pocket, Android }
    // Decimal/Decimals, Basic/Simple naming mismatch - see gaps.md

    public static class TalviMexColors
    {
        public static Color RegularText { get { throw null; } }
        public static Color ErrorEntry { get { throw null; } }
    }

    // ---------------------------------------------------------------- errors
}
