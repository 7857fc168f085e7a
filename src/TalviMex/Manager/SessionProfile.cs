using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class OptionsCollection
    {
        public string this[string key] { get { throw null; } }
    }

    public class SessionOptions
    {
        public int FontHeight { set { throw null; } }
    }

    public class Language
    {
        public string Abbr { get { throw null; } }
        public string Name { get { throw null; } }
        public string[] StringsErrors { get { throw null; } }
        public string[] StringsGUI { get { throw null; } }
    }

    public class TermDrawingStyle
    {
        public Font PrepareFont(SessionProfile sessionProfile, float size) { throw null; }
        public float PrepareSize(SessionProfile sessionProfile, float size) { throw null; }
        public Brush Brush { get { throw null; } }
    }

    // DrawingOptions / TermDrawingStyle / Language / DimensionInfo: names invented (src never names these types)
    public class DrawingOptions
    {
        public float FontSize { get { throw null; } }
        public TermDrawingStyle DefaultTerm { get { throw null; } }
        public TermDrawingStyle DefaultTermIndex { get { throw null; } }
        public TermDrawingStyle Number { get { throw null; } }
        public TermDrawingStyle String { get { throw null; } }
        public TermDrawingStyle Absolute { get { throw null; } }
        public TermDrawingStyle Unit { get { throw null; } }
        public TermDrawingStyle UnitIndex { get { throw null; } }
        public TermDrawingStyle BuiltInFunction { get { throw null; } }
        public TermDrawingStyle BuiltInFunctionIndex { get { throw null; } }
        public TermDrawingStyle UserDefinedFunction { get { throw null; } }
        public TermDrawingStyle UserDefinedFunctionIndex { get { throw null; } }
        public TermDrawingStyle BuiltInVariable { get { throw null; } }
        public TermDrawingStyle BuiltInVariableIndex { get { throw null; } }
        public TermDrawingStyle UserDefinedVariable { get { throw null; } }
        public TermDrawingStyle UserDefinedVariableIndex { get { throw null; } }
        public TermDrawingStyle Operator { get { throw null; } }
        public void SetColor(int index, Color color) { throw null; }
    }

    public class SessionProfile : OptionsCollection
    {
        public class BuiltInVarInfo
        {
            public string Name { get { throw null; } }
        }
        public char ArgumentsSeparator { get { throw null; } }
        public char DecimalSymbol { get { throw null; } }
        public IEnumerable<TermInfo> BuiltInFunctions { get { throw null; } }
        public IEnumerable<BuiltInVarInfo> BuiltInSpecialVariables { get { throw null; } }
        public Language CurrentLanguage { get { throw null; } }
        public int DecimalPlaces { get { throw null; } }
        public int ExponentialThreshold { get { throw null; } }
        public bool TrailingZeros { get { throw null; } }
        public bool SignificantDigits { get { throw null; } }
        public MidpointRounding RoundingMode { get { throw null; } }
        public DrawingOptions Drawing { get { throw null; } }
        public PageModel PageModel { get { throw null; } }
        public void Update(SessionOptions options) { throw null; }
    }
}
