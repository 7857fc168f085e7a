using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class UserControl
    {
        public UserControl(Android.Content.Context context) { throw null; }
        public int Width { get { throw null; } }
        public int Height { get { throw null; } }
        public Size Size { set { throw null; } }
        public bool Focused { get { throw null; } }
        public Font Font { get { throw null; } }
        public bool InvokeRequired { get { throw null; } }
        public object Invoke(Delegate method, object[] args) { throw null; }
        public void Invalidate() { throw null; }
        public void Invalidate(Rectangle rect) { throw null; }
        public bool Focus() { throw null; }
        protected virtual void OnGotFocus(EventArgs e) { throw null; }
        protected virtual void OnResize(EventArgs e) { throw null; }
        protected virtual void OnKeyUp(KeyEventArgs e) { throw null; }
        protected virtual void OnKeyDown(KeyEventArgs e) { throw null; }
        protected virtual void OnKeyPress(KeyPressEventArgs e) { throw null; }
        protected virtual void OnPaintBackground(PaintEventArgs e) { throw null; }
        public virtual void Refresh() { throw null; }
        protected virtual void OnMouseDown(MouseEventArgs e) { throw null; }
        protected virtual void OnMouseMove(MouseEventArgs e) { throw null; }
        protected virtual void OnMouseUp(MouseEventArgs e) { throw null; }
        protected virtual void OnPaint(PaintEventArgs e) { throw null; }
    }

    public class ErrorControl
    {
        public Point Location { set { throw null; } }
        public Size Size { get; set; }
        public string Text { get; set; }
        public bool Visible { get; set; }
        public object CallerRegion { get; set; }
        public void Invalidate() { throw null; }
    }

    public class RichScrollBar
    {
        public int Value { get; set; }
        public int Maximum { get; set; }
        public int LargeChange { get; set; }
        public int SmallChange { get; set; }
        public int Width { get { throw null; } }
        public int Height { get { throw null; } }
        public Size Size { set { throw null; } }
        public Point Location { set { throw null; } }
    }

    public static class MessageBox
    {
        public static void Show(string text) { throw null; }
        public static void Show(string text, string caption) { throw null; }
    }

    // ---------------------------------------------------------------- pages
}
