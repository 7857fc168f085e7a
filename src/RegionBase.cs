using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using Brush = TalviMex.Manager.Brush;
using Font = TalviMex.Manager.Font;
using Graphics = TalviMex.Manager.Graphics;
using Pen = TalviMex.Manager.Pen;
using TalviMex.Math;

namespace TalviMex.Control
{
    public abstract class RegionBase : IDisposable, IComparable<RegionBase>
    {
        public RegionBase(SessionProfile sessionProfile) { throw null; }
        public RegionBase(RegionBase region) { throw null; }

        protected Brush[] brush;
        protected Pen[] pen;
        internal string referer;
        internal Point previousLocation;
        // not declared anywhere in src but used by MathRegion.cs:379-388 (MathRegion is not partial) -> inherited here
        protected Timer dblclick;
        // PaintContext.cs:159/222/305 call MathRegion.IsTextName(text) with ONE argument; MathRegion only has (string,int)
        internal static bool IsTextName(string text) { throw null; }

        public SessionProfile SessionProfile { get { throw null; } }
        public Worksheet Parent { get; set; }
        public string TagName { set { throw null; } }
        public List<RegionBase> Regions { get { throw null; } }
        public bool IsActivated { get { throw null; } }
        public bool FixedLayout { get { throw null; } }
        public bool DrawBase { get; set; }
        public bool IsChildRegion { get; set; }
        public Font Font { get; set; }
        public bool Border { get; set; }
        public int Bottom { get { throw null; } }
        public int Right { get { throw null; } }
        public string Link { get { throw null; } }
        public bool ReadyToInvalidate { get; set; }
        public string RemoteOwner { get { throw null; } }
        public bool Selected { get; set; }
        public bool TabStop { get { throw null; } }

        public event PaintEventHandler PaintRequested;
        public event RegionEventHandler Resized;
        public event RegionEventHandler FocusChanged;
        public event RegionEventHandler Changed;
        public event RegionEventHandler BeforeLocationChanged;
        public event StatusEventHandler StatusChanged;
        public event StatusEventHandler MenuButtonClick;
        public event ProgressEventHandler ProgressChanged;
        public event NeedToDrawCustomLineEventHandler DrawCustomLine;

        public void Invalidate() { throw null; }
        public void CreateHistoryStep(string referer) { throw null; }
        protected void ChangeLocation(Point location) { throw null; }
        public void Resize() { throw null; }
        public void CustomLineDrawing(PaintEventArgs e, Pen pen, int x1, int y1, int x2, int y2) { throw null; }
        public Android.Graphics.Bitmap DrawToBitmap() { throw null; }
        public void OnKeyDown(KeyEventArgs e) { throw null; }
        public void OnKeyUp(KeyEventArgs e) { throw null; }
        public void OnKeyPress(KeyPressEventArgs e) { throw null; }
        public void Dispose() { throw null; }
        public int CompareTo(RegionBase other) { throw null; }

        // --- overridden by src ---
        public virtual Point Location { get; set; }
        public virtual bool Focused { get; set; }
        public virtual Size Size { get; set; }
        public virtual int Middle { get { throw null; } }
        public virtual Size BaseSize { get { throw null; } }
        public virtual Rectangle InnerBounds { get { throw null; } }
        public virtual Rectangle CurrentCursorLocation { get { throw null; } }
        public virtual Color TextColor { get; set; }
        public virtual Color BackColor { get; set; }
        public virtual int FontHeight { get; set; }
        public virtual List<AssemblyInfo> Dependences { get; set; }
        public virtual void InitLayout() { throw null; }
        public virtual void OnCommandSend(string value) { throw null; }
        public virtual void OnMouseDown(MouseEventArgs e) { throw null; }
        public virtual void OnMouseMove(MouseEventArgs e) { throw null; }
        public virtual void OnMouseUp(MouseEventArgs e) { throw null; }
        public virtual bool OnMouseWheel(MouseEventArgs e, int delta) { throw null; }
        public virtual CursorType GetCursorType(MouseEventArgs e) { throw null; }
        public virtual void OnPaint(PaintEventArgs e) { throw null; }
        public virtual HistoryStepBase GetHistoryStep() { throw null; }
        public abstract RegionBase Clone();
        public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext) { throw null; }
        public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext) { throw null; }
        public virtual bool Copy(IClipboardManager clipboard) { throw null; }
        public virtual bool Paste(IClipboardManager clipboard) { throw null; }
        public virtual RegionSelectionStatus GetSelectionStatus() { throw null; }
        protected virtual void ChildRepainting(RegionBase sender, Rectangle e) { throw null; }
        internal virtual bool IsPointInRegion(Point pnt, int topCorr) { throw null; }
        public virtual bool IsEmpty() { throw null; }
        public virtual void PrePainter() { throw null; }
        public virtual void PrePainter(Graphics g) { throw null; }
    }

    public interface IRegionForViewer { }

    public class SectionBase { }
}
