using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using Brush = TalviMex.Manager.Brush;
using Font = TalviMex.Manager.Font;
using FontFamily = TalviMex.Manager.FontFamily;
using FontStyle = TalviMex.Manager.FontStyle;
using Graphics = TalviMex.Manager.Graphics;
using Pen = TalviMex.Manager.Pen;
using SolidBrush = TalviMex.Manager.SolidBrush;

namespace TalviMex.Control
{
    /// <summary>
    /// Base of every worksheet region: position and size, focus and selection, formatting, the
    /// events the worksheet and its history subscribe, painting hooks and file/clipboard IO.
    /// Regions sort by position, top first and then left, so the worksheet list follows the page.
    /// </summary>
    public abstract class RegionBase : IDisposable, IComparable<RegionBase>
    {
        /// <summary>
        /// Drawing palette shared with PaintContext: 0 text colour, 1 back colour (white when
        /// transparent), 2 gray, 3 red, 4 blue.
        /// </summary>
        protected Brush[] brush;
        protected Pen[] pen;
        /// <summary>
        /// Why the last history step was made; "location" marks a move from previousLocation.
        /// </summary>
        internal string referer;
        internal Point previousLocation;
        /// <summary>
        /// Runs once for the double-click time after a press; MathRegion reads it to find a second
        /// press on the same term.
        /// </summary>
        protected Timer dblclick;

        private Point location;
        private Size size;
        private Size notifiedSize;
        private bool focused;
        private bool selected;
        private bool border;
        private Color textColor;
        private Color backColor;
        private int fontHeight;
        private Font font;

        public RegionBase(SessionProfile sessionProfile)
        {
            this.SessionProfile = sessionProfile;
            this.Regions = new List<RegionBase>();
            this.Dependences = new List<AssemblyInfo>();
            this.DrawBase = true;
            this.ReadyToInvalidate = true;
            this.textColor = sessionProfile.Drawing.GetColor(0);
            this.backColor = sessionProfile.Drawing.GetColor(2).IsEmpty ? Color.Transparent : sessionProfile.Drawing.GetColor(2);
            this.fontHeight = (int)sessionProfile.Drawing.FontSize;
            this.size = new Size(GlobalProfile.CanvasGridSize * 2, GlobalProfile.CanvasGridSize * 2);
            this.dblclick = new Timer { Interval = 500, AutoReset = false };
            this.UpdatePalette();
        }

        /// <summary>
        /// Copies position, size and formatting. Focus, selection and the worksheet are not
        /// copied, so a copy enters a worksheet as a new, unfocused region.
        /// </summary>
        public RegionBase(RegionBase region)
            : this(region.SessionProfile)
        {
            this.location = region.location;
            this.size = region.size;
            this.border = region.border;
            this.textColor = region.textColor;
            this.backColor = region.backColor;
            this.fontHeight = region.fontHeight;
            this.font = region.font;
            this.DrawBase = region.DrawBase;
            this.Link = region.Link;
            this.Dependences = new List<AssemblyInfo>(region.Dependences);
            this.UpdatePalette();
        }

        /// <summary>
        /// One-argument form used by PaintContext: a term is text when it is quoted at both ends.
        /// </summary>
        internal static bool IsTextName(string text)
        {
            return !string.IsNullOrEmpty(text) && text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\"");
        }

        #region Properties

        public SessionProfile SessionProfile { get; private set; }
        public Worksheet Parent { get; set; }
        public string TagName { get; set; }
        /// <summary>
        /// Child regions (a holder's canvas and input field).
        /// </summary>
        public List<RegionBase> Regions { get; private set; }
        /// <summary>
        /// True while the region is in its worksheet's list. A region given a Parent before it is
        /// created there (a pasted plug-in region, a tooltip) is not activated yet.
        /// </summary>
        public bool IsActivated { get { return this.Parent != null && this.Parent.GetRegionIndex(this) >= 0; } }
        /// <summary>
        /// The layout of a region in a read-only worksheet cannot be changed.
        /// </summary>
        public bool FixedLayout { get { return this.Parent != null && this.Parent.Status == WorksheetEditStatus.ReadOnly; } }
        public bool DrawBase { get; set; }
        public bool IsChildRegion { get; set; }
        /// <summary>
        /// Made on first use at FontHeight, since only painting needs it.
        /// </summary>
        public Font Font
        {
            get { return this.font ?? (this.font = new Font(FontFamily.GenericMonospace, this.fontHeight, FontStyle.Regular)); }
            set { this.font = value; if (value != null) this.fontHeight = (int)value.Size; }
        }
        public int Bottom { get { return this.Location.Y + this.Size.Height; } }
        public int Right { get { return this.Location.X + this.Size.Width; } }
        public string Link { get; set; }
        public bool ReadyToInvalidate { get; set; }
        /// <summary>
        /// The user editing the region elsewhere; regions of this control have none.
        /// </summary>
        public string RemoteOwner { get { return null; } }
        public bool TabStop { get { return true; } }

        public bool Border
        {
            get { return this.border; }
            set { if (this.border != value) { this.border = value; this.CreateHistoryStep("border"); } }
        }

        public bool Selected
        {
            get { return this.selected; }
            set { if (this.selected != value) { this.selected = value; this.Invalidate(); } }
        }

        public virtual Point Location
        {
            get { return this.location; }
            set
            {
                if (this.location == value)
                    return;

                // The history hashes the order before the move and records the move from the old
                // location, so a move that reorders regions can trigger evaluation.
                if (this.BeforeLocationChanged != null)
                    this.BeforeLocationChanged(this);
                this.Invalidate();
                this.previousLocation = this.location;
                this.location = value;
                this.Invalidate();
                this.CreateHistoryStep("location");
            }
        }

        public virtual bool Focused
        {
            get { return this.focused; }
            set
            {
                if (this.focused == value)
                    return;

                this.focused = value;
                this.Invalidate();
                if (this.FocusChanged != null)
                    this.FocusChanged(this);
            }
        }

        /// <summary>
        /// Setting the size raises nothing; PrePainter and Resize tell listeners about a change.
        /// </summary>
        public virtual Size Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        public virtual int Middle { get { return this.Size.Height / 2; } }
        public virtual Size BaseSize { get { return this.Size; } }
        public virtual Rectangle InnerBounds { get { return new Rectangle(this.Location, this.Size); } }
        public virtual Rectangle CurrentCursorLocation { get { return Rectangle.Empty; } }

        public virtual Color TextColor
        {
            get { return this.textColor; }
            set { if (this.textColor != value) { this.textColor = value; this.UpdatePalette(); this.CreateHistoryStep("color"); } }
        }

        public virtual Color BackColor
        {
            get { return this.backColor; }
            set { if (this.backColor != value) { this.backColor = value; this.UpdatePalette(); this.CreateHistoryStep("color"); } }
        }

        public virtual int FontHeight
        {
            get { return this.fontHeight; }
            set
            {
                if (this.fontHeight == value || value <= 0)
                    return;
                this.fontHeight = value;
                this.font = this.font == null ? null : new Font(this.font.FontFamily, value, this.font.Style);
                this.CreateHistoryStep("font");
            }
        }

        public virtual List<AssemblyInfo> Dependences { get; set; }

        #endregion

        #region Events

        public event PaintEventHandler PaintRequested;
        public event RegionEventHandler Resized;
        public event RegionEventHandler FocusChanged;
        public event RegionEventHandler Changed;
        public event RegionEventHandler BeforeLocationChanged;
        public event StatusEventHandler StatusChanged;
        public event StatusEventHandler MenuButtonClick;
        public event ProgressEventHandler ProgressChanged;
        public event NeedToDrawCustomLineEventHandler DrawCustomLine;

        #endregion

        #region Methods

        /// <summary>
        /// Asks the owner to repaint the region's bounds (worksheet coordinates).
        /// </summary>
        public void Invalidate()
        {
            if (this.PaintRequested != null)
                this.PaintRequested(this, new Rectangle(this.Location, this.Size));
        }

        /// <summary>
        /// Tells the history that the region changed; it then takes a snapshot with GetHistoryStep.
        /// </summary>
        public void CreateHistoryStep(string referer)
        {
            this.referer = referer;
            if (this.Changed != null)
                this.Changed(this);
        }

        /// <summary>
        /// Moves the region without a history step or any event.
        /// </summary>
        protected void ChangeLocation(Point location)
        {
            this.location = location;
        }

        public void Resize()
        {
            this.notifiedSize = this.Size;
            if (this.Resized != null)
                this.Resized(this);
        }

        /// <summary>
        /// Hands a line, given relative to e.ClipRectangle, to the owner in drawing coordinates;
        /// the worksheet draws such lines above all regions. Without an owner it is drawn here.
        /// </summary>
        public void CustomLineDrawing(PaintEventArgs e, Pen pen, int x1, int y1, int x2, int y2)
        {
            int x = e.ClipRectangle.X, y = e.ClipRectangle.Y;
            if (this.DrawCustomLine != null)
                this.DrawCustomLine(e, pen, x + x1, y + y1, x + x2, y + y2);
            else
                e.Graphics.DrawLine(pen, x + x1, y + y1, x + x2, y + y2);
        }

        /// <summary>
        /// Paints the region alone on a bitmap of its size, with the same 4-pixel inset the
        /// worksheet uses.
        /// </summary>
        public Android.Graphics.Bitmap DrawToBitmap()
        {
            var bmp = BitmapUtility.CreateBitmap(System.Math.Max(1, this.Size.Width), System.Math.Max(1, this.Size.Height));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(this.BackColor.A == 0 ? Color.White : this.BackColor);
                this.OnPaint(new PaintEventArgs(g, new Rectangle(4, 4, this.Size.Width - 8, this.Size.Height - 8)));
            }
            return bmp;
        }

        // Regions take their input as commands (OnCommandSend); raw keys need nothing here.
        public void OnKeyDown(KeyEventArgs e) { }
        public void OnKeyUp(KeyEventArgs e) { }
        public void OnKeyPress(KeyPressEventArgs e) { }

        /// <summary>
        /// Only stops the timer: an undo can put a removed region back into the worksheet.
        /// </summary>
        public void Dispose()
        {
            this.dblclick.Stop();
        }

        public int CompareTo(RegionBase other)
        {
            if (other == null)
                return 1;
            int result = this.Location.Y.CompareTo(other.Location.Y);
            return result != 0 ? result : this.Location.X.CompareTo(other.Location.X);
        }

        private void UpdatePalette()
        {
            Color[] colors = { this.textColor, this.backColor.A == 0 ? Color.White : this.backColor, Color.Gray, Color.Red, Color.Blue };
            this.brush = new Brush[colors.Length];
            this.pen = new Pen[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                this.brush[i] = new SolidBrush(colors[i]);
                this.pen[i] = new Pen(colors[i]);
            }
        }

        #endregion

        #region Virtual members

        /// <summary>
        /// Called once the region is in a worksheet: lays it out.
        /// </summary>
        public virtual void InitLayout()
        {
            this.PrePainter();
        }

        public virtual void OnCommandSend(string value) { }
        /// <summary>A click inside the region focuses it (the worksheet only makes it current).</summary>
        public virtual void OnMouseDown(MouseEventArgs e)
        {
            this.Focused = true;
        }

        public virtual void OnMouseMove(MouseEventArgs e) { }
        public virtual void OnMouseUp(MouseEventArgs e) { }
        public virtual bool OnMouseWheel(MouseEventArgs e, int delta) { return false; }
        public virtual CursorType GetCursorType(MouseEventArgs e) { return CursorType.Default; }

        /// <summary>
        /// Fills the back colour and draws the border around e.ClipRectangle, the region's inner
        /// area.
        /// </summary>
        public virtual void OnPaint(PaintEventArgs e)
        {
            if (!this.DrawBase)
                return;
            Rectangle r = e.ClipRectangle;
            if (this.BackColor.A != 0)
                e.Graphics.FillRectangle(this.brush[1], r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4);
            if (this.Border)
                e.Graphics.DrawRectangle(this.pen[0], r.X - 3, r.Y - 3, r.Width + 5, r.Height + 5);
        }

        public virtual HistoryStepBase GetHistoryStep()
        {
            return new HistoryStepBase(this);
        }

        public abstract RegionBase Clone();

        /// <summary>
        /// Writes the region's attributes into the element the caller has started; subclasses
        /// write theirs first. The terms of an evaluable region are written by its WriteMath.
        /// </summary>
        public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
            writer.WriteAttributeString("left", this.Location.X.ToString());
            writer.WriteAttributeString("top", this.Location.Y.ToString());
            writer.WriteAttributeString("width", this.Size.Width.ToString());
            writer.WriteAttributeString("height", this.Size.Height.ToString());
            if (this.Border)
                writer.WriteAttributeString("border", "true");
            if (this.TextColor.ToArgb() != TalviMexColors.RegularText.ToArgb())
                writer.WriteAttributeString("color", this.TextColor.ToArgb().ToString());
            if (this.BackColor.A != 0)
                writer.WriteAttributeString("background", this.BackColor.ToArgb().ToString());
            if (this.FontHeight != (int)this.SessionProfile.Drawing.FontSize)
                writer.WriteAttributeString("fontSize", this.FontHeight.ToString());
            if (!string.IsNullOrEmpty(this.Link))
                writer.WriteAttributeString("link", this.Link);

            var area = this as AreaRegion;
            if (area != null)
            {
                if (area.Top) writer.WriteAttributeString("position", "top");
                if (area.Single) writer.WriteAttributeString("single", "true");
                if (area.collapsed) writer.WriteAttributeString("collapsed", "true");
                if (!area.evaluable) writer.WriteAttributeString("evaluate", "false");
                if (!string.IsNullOrEmpty(area.Password)) writer.WriteAttributeString("password", area.Password);
                if (area.Label.Length > 0) writer.WriteAttributeString("title", area.Label);
            }
            // A shown note keeps the text of its current language.
            if (this is RegionEvaluable && ((RegionEvaluable)this).ShowDescription)
                writer.WriteAttributeString("note", ((RegionEvaluable)this).DescriptionText);

            if (this is RegionEvaluable && !((RegionEvaluable)this).evaluable)
                writer.WriteAttributeString("evaluate", "false");
            // The error is kept so that Worksheet.Test can compare it after evaluating again.
            if (this is RegionEvaluable && ((RegionEvaluable)this).ErrorId != Errors.Unspecified)
                writer.WriteAttributeString("error", ((RegionEvaluable)this).ErrorId.ToString());
        }

        /// <summary>
        /// Reads the attributes ToXml wrote; the reader stays on the region's element.
        /// </summary>
        public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
            Func<string, int, int> number = (name, fallback) => reader.GetAttribute(name) != null ? int.Parse(reader.GetAttribute(name)) : fallback;
            this.location = new Point(number("left", 0), number("top", 0));
            this.size = new Size(number("width", this.size.Width), number("height", this.size.Height));
            this.border = reader.GetAttribute("border") == "true";
            this.textColor = Color.FromArgb(number("color", TalviMexColors.RegularText.ToArgb()));
            if (reader.GetAttribute("background") != null)
                this.backColor = Color.FromArgb(number("background", 0));
            int height = number("fontSize", this.fontHeight);
            if (height != this.fontHeight && height > 0)
            {
                this.fontHeight = height;
                this.font = null;
            }
            this.Link = reader.GetAttribute("link");
            this.UpdatePalette();
            bool evaluate = reader.GetAttribute("evaluate") != "false";

            var area = this as AreaRegion;
            if (area != null)
            {
                area.Top = reader.GetAttribute("position") == "top";
                area.Single = reader.GetAttribute("single") == "true";
                area.collapsed = reader.GetAttribute("collapsed") == "true";
                area.evaluable = evaluate;
                area.Password = reader.GetAttribute("password") ?? string.Empty;
                if (reader.GetAttribute("title") != null)
                    area.Label = reader.GetAttribute("title");
            }
            var owner = this as RegionEvaluable;
            if (owner != null && reader.GetAttribute("note") != null)
            {
                owner.CreateDescription();
                if (owner.Description != null)
                {
                    owner.Description.SetTranslationValue(reader.GetAttribute("note"));
                    owner.Description.SetCurrentValue();
                    owner.ShowDescription = true;
                }
            }

            if (this is RegionEvaluable)
                ((RegionEvaluable)this).evaluable = evaluate;
            Errors error;
            if (this is RegionEvaluable && Enum.TryParse(reader.GetAttribute("error"), out error))
                ((RegionEvaluable)this).ErrorId = error;
        }

        /// <summary>
        /// Clipboard work inside a region; a region with no text of its own has nothing to copy.
        /// </summary>
        public virtual bool Copy(IClipboardManager clipboard) { return false; }
        public virtual bool Paste(IClipboardManager clipboard) { return false; }

        public virtual RegionSelectionStatus GetSelectionStatus() { return RegionSelectionStatus.None; }

        protected virtual void ChildRepainting(RegionBase sender, Rectangle e)
        {
            this.Invalidate();
        }

        /// <summary>
        /// pnt is in view coordinates, where collapsed content above is removed (topCorr).
        /// </summary>
        internal virtual bool IsPointInRegion(Point pnt, int topCorr)
        {
            return new Rectangle(this.Location.X, this.Location.Y - topCorr, this.Size.Width, this.Size.Height).Contains(pnt);
        }

        public virtual bool IsEmpty() { return false; }

        /// <summary>
        /// Lays the region out. Here it only reports a size change made since the last report.
        /// </summary>
        public virtual void PrePainter()
        {
            if (this.Size != this.notifiedSize)
                this.Resize();
        }

        public virtual void PrePainter(Graphics g)
        {
            this.PrePainter();
        }

        #endregion
    }

    /// <summary>
    /// Marks regions a read-only viewer can show.
    /// </summary>
    public interface IRegionForViewer { }

    /// <summary>
    /// A worksheet section; the worksheet keeps a list of them but defines none.
    /// </summary>
    public class SectionBase { }
}
