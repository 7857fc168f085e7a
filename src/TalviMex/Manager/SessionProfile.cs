/*
 * Collects the settings of an editing session. SessionProfile is itself a store of named string
 * options and adds number formatting, fixed separators, the interface language, drawing styles and
 * the page model. Language turns its numbered strings into arrays that are indexed directly.
 * DrawingOptions keeps a TermDrawingStyle per kind of term, which scales the session font size
 * into a pixel Font. Update feeds a new font height into DrawingOptions, and the built-in function
 * list is built once on first read and then cached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    /// <summary>Named string options; a missing option reads as null.</summary>
    public class OptionsCollection
    {
        /// <summary>
        /// Keys use the dictionary's default comparer, so option names are case-sensitive; a null
        /// key throws ArgumentNullException on get or set.
        /// </summary>
        readonly Dictionary<string, string> options = new Dictionary<string, string>();

        public string this[string key]
        {
            get
            {
                string value;
                return this.options.TryGetValue(key, out value) ? value : null;
            }
            // Adds the option or overwrites the value already stored under that key; storing null
            // makes it read the same as a missing option.
            set { this.options[key] = value; }
        }
    }

    /// <summary>The session settings to change; unset ones stay as they are.</summary>
    public class SessionOptions
    {
        /// <summary>
        /// Update ignores values of zero or below, and zero is also the default, so an unset height
        /// changes nothing.
        /// </summary>
        public int FontHeight { get; set; }
    }

    /// <summary>A user interface language with its strings, looked up by number.</summary>
    public class Language
    {
        /// <summary>
        /// Strings are keyed by the numbers the interface asks for; ToArray turns them into arrays
        /// indexed directly, here 666 GUI slots and 92 error slots.
        /// </summary>
        public static readonly Language English = new Language("ENG", "English",
            new Dictionary<int, string>
            {
                { 105, "Disable Evaluation" },
                { 106, "Enable Evaluation" },
                { 204, "Language" },
                { 536, "Show Input Data" },
                { 545, "Show Description" },
                { 563, "Go to Definition" },
                { 665, "Toggle Breakpoint" },
            },
            new Dictionary<int, string>
            {
                { 91, "The password is not correct." },
            });

        Language(string abbr, string name, Dictionary<int, string> gui, Dictionary<int, string> errors)
        {
            this.Abbr = abbr;
            this.Name = name;
            this.StringsGUI = ToArray(gui);
            this.StringsErrors = ToArray(errors);
        }

        /// <summary>
        /// Sizes the array to the largest key plus one and fills every gap with an empty string, so
        /// any index below the length reads as text: keys 105 and 665 give 666 entries. An empty
        /// dictionary gives an empty array, and a negative key throws IndexOutOfRangeException.
        /// </summary>
        static string[] ToArray(Dictionary<int, string> strings)
        {
            int length = 0;
            foreach (int index in strings.Keys)
                length = System.Math.Max(length, index + 1);
            var result = new string[length];
            for (int i = 0; i < length; i++)
                result[i] = string.Empty;
            foreach (var item in strings)
                result[item.Key] = item.Value;
            return result;
        }

        public string Abbr { get; private set; }
        public string Name { get; private set; }
        public string[] StringsErrors { get; private set; }
        public string[] StringsGUI { get; private set; }
    }

    /// <summary>How one kind of term is drawn: a font family and style, a size factor and a colour.</summary>
    public class TermDrawingStyle
    {
        readonly string family;
        readonly FontStyle style;
        /// <summary>
        /// Multiplies the pixel size given to PrepareSize; it is below 1 for index styles.
        /// </summary>
        readonly float scale;

        public TermDrawingStyle(string family, FontStyle style, float scale, Color color)
        {
            this.family = family;
            this.style = style;
            this.scale = scale;
            this.Brush = new SolidBrush(color);
        }

        /// <summary>The font for terms drawn at the given pixel size.</summary>
        public Font PrepareFont(SessionProfile sessionProfile, float size)
        {
            // Asks for Pixel units so that Font.GetPaint uses the scaled size as is, with no point
            // conversion; a new Font is made on each call.
            return new Font(new FontFamily(this.family), PrepareSize(sessionProfile, size), this.style, GraphicsUnit.Pixel);
        }

        public float PrepareSize(SessionProfile sessionProfile, float size)
        {
            // 20 pixels with an index scale of 0.7 give 14.
            return size * this.scale;
        }

        public Brush Brush { get; private set; }
    }

    public class DrawingOptions
    {
        /// <summary>
        /// Index styles draw at 70% of the size of their term.
        /// </summary>
        const float IndexScale = 0.7f;
        /// <summary>
        /// Slot 0 starts as the regular text colour, and the other two start Empty.
        /// </summary>
        readonly Color[] colors = { TalviMexColors.RegularText, Color.Empty, Color.Empty };

        /// <summary>
        /// The defaults: user-defined names and plain terms are italic serif; numbers, units and
        /// built-ins are upright serif; operators and strings are sans-serif. Strings are dark
        /// green and units dark blue.
        /// </summary>
        public DrawingOptions()
        {
            this.FontSize = 20;
            this.DefaultTerm = new TermDrawingStyle("serif", FontStyle.Italic, 1, Color.Black);
            this.DefaultTermIndex = new TermDrawingStyle("serif", FontStyle.Italic, IndexScale, Color.Black);
            this.Number = new TermDrawingStyle("serif", FontStyle.Regular, 1, Color.Black);
            this.String = new TermDrawingStyle("sans-serif", FontStyle.Regular, 1, Color.DarkGreen);
            this.Absolute = new TermDrawingStyle("serif", FontStyle.Regular, 1, Color.Black);
            this.Unit = new TermDrawingStyle("serif", FontStyle.Regular, 1, Color.DarkBlue);
            this.UnitIndex = new TermDrawingStyle("serif", FontStyle.Regular, IndexScale, Color.DarkBlue);
            this.BuiltInFunction = new TermDrawingStyle("serif", FontStyle.Regular, 1, Color.Black);
            this.BuiltInFunctionIndex = new TermDrawingStyle("serif", FontStyle.Regular, IndexScale, Color.Black);
            this.UserDefinedFunction = new TermDrawingStyle("serif", FontStyle.Italic, 1, Color.Black);
            this.UserDefinedFunctionIndex = new TermDrawingStyle("serif", FontStyle.Italic, IndexScale, Color.Black);
            this.BuiltInVariable = new TermDrawingStyle("serif", FontStyle.Regular, 1, Color.Black);
            this.BuiltInVariableIndex = new TermDrawingStyle("serif", FontStyle.Regular, IndexScale, Color.Black);
            this.UserDefinedVariable = new TermDrawingStyle("serif", FontStyle.Italic, 1, Color.Black);
            this.UserDefinedVariableIndex = new TermDrawingStyle("serif", FontStyle.Italic, IndexScale, Color.Black);
            this.Operator = new TermDrawingStyle("sans-serif", FontStyle.Regular, 1, Color.Black);
        }

        /// <summary>The default term size in pixels.</summary>
        public float FontSize { get; set; }
        public TermDrawingStyle DefaultTerm { get; private set; }
        public TermDrawingStyle DefaultTermIndex { get; private set; }
        public TermDrawingStyle Number { get; private set; }
        public TermDrawingStyle String { get; private set; }
        public TermDrawingStyle Absolute { get; private set; }
        public TermDrawingStyle Unit { get; private set; }
        public TermDrawingStyle UnitIndex { get; private set; }
        public TermDrawingStyle BuiltInFunction { get; private set; }
        public TermDrawingStyle BuiltInFunctionIndex { get; private set; }
        public TermDrawingStyle UserDefinedFunction { get; private set; }
        public TermDrawingStyle UserDefinedFunctionIndex { get; private set; }
        public TermDrawingStyle BuiltInVariable { get; private set; }
        public TermDrawingStyle BuiltInVariableIndex { get; private set; }
        public TermDrawingStyle UserDefinedVariable { get; private set; }
        public TermDrawingStyle UserDefinedVariableIndex { get; private set; }
        public TermDrawingStyle Operator { get; private set; }

        /// <summary>Sets the default colour of a slot: 0 text, 2 background (as SetRegionColor numbers them).</summary>
        public void SetColor(int index, Color color)
        {
            // An index outside 0 to 2 throws IndexOutOfRangeException.
            this.colors[index] = color;
        }

        /// <summary>The default colour of a slot; new regions take slots 0 and 2 (Empty: none).</summary>
        public Color GetColor(int index)
        {
            return this.colors[index];
        }
    }

    /// <summary>The settings of one editing session: number formatting, separators, drawing and language.</summary>
    public class SessionProfile : OptionsCollection
    {
        public class BuiltInVarInfo
        {
            public BuiltInVarInfo(string name)
            {
                this.Name = name;
            }

            public string Name { get; private set; }
        }

        /// <summary>
        /// Null until BuiltInFunctions is first read, then holds the list built that one time.
        /// </summary>
        List<TermInfo> builtInFunctions;

        public SessionProfile()
        {
            // Worksheets read from files follow this session's number format.
            this["NumbersOutputFormatDisambiguation"] = "CurrentPreset";
            this.CurrentLanguage = Language.English;
            this.DecimalPlaces = 4;
            this.ExponentialThreshold = 5;
            // ToEven rounds a midpoint to its even neighbour, e.g. 2.5 to 2 and 3.5 to 4.
            this.RoundingMode = MidpointRounding.ToEven;
            this.Drawing = new DrawingOptions();
            this.PageModel = new PageModel();
        }

        /// <summary>
        /// Both symbols are fixed: MathMethods.Priority gives ';' priority 0 when handed this
        /// separator, and IsNumber with a profile accepts '.' as the decimal symbol.
        /// </summary>
        public char ArgumentsSeparator { get { return ';'; } }
        public char DecimalSymbol { get { return '.'; } }

        /// <summary>The built-in functions with a placeholder per default argument.</summary>
        public IEnumerable<TermInfo> BuiltInFunctions
        {
            get
            {
                // Builds the list on the first read only; later reads return the same list. It
                // holds 36 functions: 25 with one argument, 7 with two, for with three, and sum,
                // product and int with four.
                if (this.builtInFunctions == null)
                {
                    var list = new List<TermInfo>();
                    foreach (string name in new[] { "sin", "cos", "tan", "asin", "acos", "atan", "sinh", "cosh", "tanh", "exp", "ln", "log", "abs",
                        "sign", "floor", "ceil", "round", "rows", "cols", "invert", "det", "time", Functions.Sqrt, Functions.Transpose, Functions.Random })
                        list.Add(GetFunction(name, 1));
                    foreach (string name in new[] { "min", "max", "mod", "solve", Functions.Nthroot, Functions.El, Functions.Diff })
                        list.Add(GetFunction(name, 2));
                    list.Add(GetFunction(Functions.For, 3));
                    foreach (string name in new[] { Functions.Sum, Functions.Product, Functions.Int })
                        list.Add(GetFunction(name, 4));
                    this.builtInFunctions = list;
                }
                return this.builtInFunctions;
            }
        }

        static TermInfo GetFunction(string name, int argsCount)
        {
            // Each argument is a '#' Text term with no arguments of its own; for example, for gets
            // three of them.
            var args = new Term[argsCount];
            for (int i = 0; i < argsCount; i++)
                args[i] = new Term("#", TermType.Text, 0);
            return new TermInfo(name, args);
        }

        /// <summary>Names drawn as built-in variables though the store does not define them.</summary>
        public IEnumerable<BuiltInVarInfo> BuiltInSpecialVariables
        {
            // Returns a new array of three new entries on each read.
            get { return new[] { new BuiltInVarInfo("π"), new BuiltInVarInfo("∞"), new BuiltInVarInfo("i") }; }
        }

        public Language CurrentLanguage { get; set; }
        public int DecimalPlaces { get; set; }
        public int ExponentialThreshold { get; set; }
        public bool TrailingZeros { get; set; }
        public bool SignificantDigits { get; set; }
        public MidpointRounding RoundingMode { get; set; }
        public DrawingOptions Drawing { get; private set; }
        public PageModel PageModel { get; private set; }

        /// <summary>Applies the set options: FontHeight becomes the default term size.</summary>
        public void Update(SessionOptions options)
        {
            // Only a positive height is applied; zero or below leaves the current font size.
            if (options.FontHeight > 0)
                this.Drawing.FontSize = options.FontHeight;
        }
    }
}
