using System;
using TalviMex.Math;

namespace TalviMex.Control {
    /// <summary>
    /// Distinghuises the memory and its properties before the drawing.
    /// </summary>
    public class DrawMemory : TalviMex.Manager.IPrimitive {
        /// <summary>
        /// Initializes a new instance of the <see cref="DrawMemory"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="type">The type.</param>
        public DrawMemory(String text, TalviMex.Manager.TermType type) {
            // A unit or absolute name loses its first character as a marker, and an empty result
            // becomes the placeholder "#". Measuring and drawing skip the store check for "#".
            IsUnit = MathRegion.IsUnitName(text);
            IsAbsolute = MathRegion.IsAbsoluteName(text);
            Text = IsUnit||IsAbsolute ? text.Substring(1) : text;
            if (Text.Length == 0) Text = "#";
            Type = type;
            Origin = TalviMex.Manager.TermOrigin.Undefined;
            // -1 means the text has no subscript split.
            IndexStart = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DrawMemory"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="type">The type.</param>
        /// <param name="location">The location.</param>
        /// <param name="size">The size.</param>
        /// <param name="pm">The pm.</param>
        /// <param name="center">The center.</param>
        public DrawMemory(String text, TalviMex.Manager.TermType type, System.Drawing.Point location, System.Drawing.Size size, Int32[] pm, Int32 center) {
            IsUnit = MathRegion.IsUnitName(text);
            IsAbsolute = MathRegion.IsAbsoluteName(text);
            Text = IsUnit||IsAbsolute ? text.Substring(1) : text;
            if (Text.Length == 0) Text = "#";
            Type = type;
            Location = location;
            Size = size;
            this.pm = pm;
            Center = center;
            Duplicate = false;
            AltLoc = System.Drawing.Point.Empty;
            IsCommonFunction = false;
            IsHidden = false;
            FunctionTextBounds = System.Drawing.Rectangle.Empty;
            Origin = TalviMex.Manager.TermOrigin.Undefined;
            IndexStart = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DrawMemory"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="type">The type.</param>
        /// <param name="location">The location.</param>
        /// <param name="size">The size.</param>
        /// <param name="pm">The pm.</param>
        /// <param name="center">The center.</param>
        public DrawMemory(String text, TalviMex.Manager.TermType type, System.Drawing.Point location, System.Drawing.SizeF size, Int32[] pm, Int32 center) {
            IsUnit = MathRegion.IsUnitName(text);
            IsAbsolute = MathRegion.IsAbsoluteName(text);
            Text = IsUnit || IsAbsolute ? text.Substring(1) : text;
            if (Text.Length == 0) Text = "#";
            Type = type;
            Location = location;
            // The float size is rounded to the nearest pixel, not truncated.
            Size = new System.Drawing.Size((int)System.Math.Round(size.Width), (int)System.Math.Round(size.Height));
            this.pm = pm;
            Center = center;
            Duplicate = false;
            AltLoc = System.Drawing.Point.Empty;
            IsCommonFunction = false;
            IsHidden = false;
            FunctionTextBounds = System.Drawing.Rectangle.Empty;
            Origin = TalviMex.Manager.TermOrigin.Undefined;
            IndexStart = -1;
        }
        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text {get;set;}
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public TalviMex.Manager.TermType Type {get;set;}

        /// <summary>
        /// The origin
        /// </summary>
        public TalviMex.Manager.TermOrigin Origin;
        /// <summary>
        /// The location
        /// </summary>
        public System.Drawing.Point Location;
        /// <summary>
        /// The size
        /// </summary>
        public System.Drawing.Size Size;
        /// <summary>
        /// The center
        /// </summary>
        public Int32 Center;
        /// <summary>
        /// Определяет, является ли данный терм "сокращением" от имени единицы измерения
        /// </summary>
        public bool IsUnit;
        /// <summary>
        /// Marks a term whose name had an absolute marker, which was cut from Text.
        /// </summary>
        public bool IsAbsolute;
        /// <summary>
        /// Предыдущий вариант DrawMemory, полезный тем, что отдельно хранил информацию о
        /// дополнительных переменных - индексах
        /// </summary>
        public int[] pm;
        /// <summary>
        /// Определяет, будет ли данный мем показываться еще в одном мете, что бывает, например,
        /// если он разделен между разными регионами из-за конца строки.
        /// </summary>
        public bool Duplicate;
        /// <summary>
        /// Location, который хранит расположение клона данного мема.
        /// </summary>
        public System.Drawing.Point AltLoc;
        /// <summary>
        /// Специальной рамкой обрамляется все, что является аргументом любой функции. Но
        /// такая рамка вокруг значения элемента матрицы показалась избыточной. Чтобы ее не
        /// показывать, это флаг и вводится.
        /// </summary>
        public bool IsCommonFunction;
        /// <summary>
        /// Флаг, который указывает, что вместо данного мема нужно показывать многоточие.
        /// </summary>
        public bool IsHidden;
        /// <summary>
        /// Rectangle representsing a function name bounds. Can be empty.
        /// </summary>
        public System.Drawing.Rectangle FunctionTextBounds;
        /// <summary>
        /// Рамка, которая выделяется пользователем, используя CTRL+ЛКМ.
        /// </summary>
        public bool IsActiveDebug;
        public bool IsDebug;

        /// <summary>
        /// Index in Text of the separator before the subscript, or -1 for none. It is passed to the
        /// measuring and drawing code as the delimiter.
        /// </summary>
        internal int IndexStart;

        
        /// <summary>
        /// Zero when pm is null.
        /// </summary>
        public int ArgsCount { get { return pm == null ?0:pm.Length; } }
        public bool BreakIndex { get; set; }
        public int? CenterRight { set { centerRight = value; } }
        /// <summary>
        /// If mem is associated with some plugin this property stores that object.
        /// </summary>
        public IPluginRegionDrawing Plugin { get; set; }
        /// <summary>
        /// Mem could hide its rows that are greater or equal to that property.
        /// </summary>
        public int HiddenRows;
        /// <summary>
        /// Mem could hide its columns that are greater or equal to that property.
        /// </summary>
        public int HiddenCols;
        public override string ToString() {
            return ToTerm().ToString();
        }
        /// <summary>
        /// Converts DrawMemory to Term, used for HashTable add/remove operations.
        /// </summary>
        /// <returns>Term from DrawMemory.</returns>
        public TalviMex.Manager.Term ToTerm()
        {    return new TalviMex.Manager.Term(Text, Type, pm == null ? 0 : pm.Length);
        }

        private int? centerRight;
    }

    /// <summary>
    /// Regional information about some drawing structure.
    /// </summary>
    public class DrawInfo {
        public System.Drawing.Size Size {
            get { return size; }
            set { size = value; }
        } private System.Drawing.Size size;

        public int Center {
            get { return center; }
            set { center = value; }
        } private int center;

        public int Priority {
            get { return priority; }
            set { priority = value; }
        } private int priority;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="size">Size of rectangle, which could cover this rectangle.</param>
        /// <param name="center">Type of junction offset.</param>
        /// <param name="priority">Number of steps, which should take a level to reach its bottom.</param>
        public DrawInfo(System.Drawing.SizeF size, int center, int priority) { 
            // ToSize truncates the size, unlike DrawMemory, which rounds it.
            this.size = size.ToSize();
            this.center = center;
            this.priority = priority;
        }
    }
}
