/*
 * Provides the "text" region, which holds one line of plain text per language. TextPlugin creates
 * empty TextRegion instances and offers no menu items or clipboard formats. A TextRegion edits a
 * single string through OnCommandSend. Each change is stored as the current language's translation
 * value, the region is resized and repainted, and a history step is recorded. ToXml and FromXml
 * keep every language's text as "value" elements, and LanguageChange swaps in the stored text when
 * the language changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalviMex.Control;
using TalviMex.Manager;
using Graphics = TalviMex.Manager.Graphics;

namespace TalviMex.Example
{
    /// <summary>
    /// The host's "text" region plug-in, which the control asks for notes, area titles and math
    /// regions turned into text: one line of plain text per language.
    /// </summary>
    public class TextPlugin : IPluginCustomRegion
    {
        /// <summary>
        /// Program.SetUpHost registers this info together with a TextPlugin instance in
        /// GlobalProfile.Plugins.
        /// </summary>
        public static readonly AssemblyInfo Info = new AssemblyInfo("Example Text Region", new Version(1, 0), new Guid("8c3e5f1a-2b7d-4e96-a0c4-71d9e2b6f835"));

        public string TagName { get { return "text"; } }
        public MenuButton[] GetMenuItems(SessionProfile sessionProfile) { return new MenuButton[0]; }
        public string[] SupportedClipboardFormats { get { return new string[0]; } }
        /// <summary>
        /// A new region starts with empty text, so IsEmpty is true until a character is typed.
        /// </summary>
        public RegionBase CreateNew(SessionProfile sessionProfile) { return new TextRegion(sessionProfile); }
        public void Initialize() { }
        public void Dispose() { }
    }

    public class TextRegion : RegionTranslatable
    {
        string text = string.Empty;

        public TextRegion(SessionProfile sessionProfile) : base(sessionProfile) { }

        /// <summary>
        /// Used by Clone; the string is immutable, so the copy and the original can share it.
        /// </summary>
        public TextRegion(TextRegion region) : base(region)
        {
            this.text = region.text;
        }

        public override RegionBase Clone() { return new TextRegion(this); }

        public override bool IsEmpty() { return this.text.Length == 0; }

        /// <summary>
        /// A null or non-string value becomes empty text, so the field is never null, which
        /// IsEmpty, PrePainter and OnPaint rely on.
        /// </summary>
        protected override void LanguageChange(object value)
        {
            this.text = value as string ?? string.Empty;
        }

        /// <summary>
        /// Characters are added at the end and BACK takes the last one; other command words
        /// (all capitals, such as LEFT) are not text.
        /// </summary>
        public override void OnCommandSend(string value)
        {
            // For example, "ab" with BACK gives "a", and BACK on empty text leaves it empty. "c"
            // is appended to give "abc". "LEFT", any other all-capital word longer than one
            // character, an empty string and a single control character return early, so they
            // record no history step. A single capital such as "A" is still appended.
            if (value == "\b" || value == "BACK")
                this.text = this.text.Length > 0 ? this.text.Substring(0, this.text.Length - 1) : this.text;
            else if (value.Length == 0 || value.Length == 1 && char.IsControl(value[0]) || value.Length > 1 && value.All(char.IsUpper))
                return;
            else
                this.text += value;
            // The translation value is updated before PrePainter and Invalidate, so the new size
            // and the repaint follow the edited text.
            this.SetTranslationValue(this.text);
            this.PrePainter();
            this.Invalidate();
            this.CreateHistoryStep("text");
        }

        public override void PrePainter()
        {
            // The 1x1 bitmap only supplies a Graphics object to measure with.
            using (var g = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1)))
            {
                // Empty text is measured as a space so the region keeps a visible height. The size
                // is rounded up and padded by 8, e.g. a measured width of 37.2 gives 46.
                SizeF size = g.MeasureString(this.text.Length > 0 ? this.text : " ", this.Font);
                this.Size = new Size((int)System.Math.Ceiling(size.Width) + 8, (int)System.Math.Ceiling(size.Height) + 8);
            }
            base.PrePainter();
        }

        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The text is drawn at the clip rectangle's top-left corner with the first brush.
            e.Graphics.DrawString(this.text, this.Font, this.brush[0], e.ClipRectangle.X, e.ClipRectangle.Y);
        }

        /// <summary>
        /// The step captures the text as it is at this moment.
        /// </summary>
        public override HistoryStepBase GetHistoryStep() { return new TextStep(this); }

        /// <summary>Each language's text is kept as a "value" element.</summary>
        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
            // The base attributes are written first; a value element follows only for languages
            // that hold a translation.
            base.ToXml(writer, parsingContext);
            foreach (Language language in GlobalProfile.AvailableLanguages)
                if (this.ContainsTranslationValue(language.Abbr))
                {
                    writer.WriteStartElement("value");
                    writer.WriteAttributeString("lang", language.Abbr);
                    writer.WriteString((string)this.GetTranslationValue(language.Abbr));
                    writer.WriteEndElement();
                }
        }

        public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
            base.FromXml(reader, parsingContext);
            // The reader is loaded from its current position. GetElementsByTagName then finds
            // "value" elements at any depth, and SetCurrentValue runs only after every language
            // has been stored.
            var element = new XmlDocument();
            element.Load(reader);
            foreach (XmlElement value in element.DocumentElement.GetElementsByTagName("value"))
                this.SetTranslationValue(value.InnerText, value.GetAttribute("lang"));
            this.SetCurrentValue();
        }

        class TextStep : HistoryStepBase
        {
            readonly string text;

            public TextStep(TextRegion region) : base(region)
            {
                this.text = region.text;
            }

            /// <summary>
            /// Both the field and the translation value are restored, so undo and redo leave them
            /// in agreement.
            /// </summary>
            public override void Apply(RegionBase region)
            {
                ((TextRegion)region).text = this.text;
                ((TextRegion)region).SetTranslationValue(this.text);
                base.Apply(region);
            }

            public override bool Equals(object obj)
            {
                // Equal steps also need base equality, so a hash taken from the base alone stays
                // consistent with Equals.
                return obj is TextStep && ((TextStep)obj).text == this.text && base.Equals(obj);
            }

            public override int GetHashCode() { return base.GetHashCode(); }
        }
    }
}
