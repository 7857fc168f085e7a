using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class Graphics : IDisposable
    {
        public static Graphics FromImage(Android.Graphics.Bitmap bitmap) { throw null; }
        public ClipRegion Clip { get; set; }
        public Rectangle ClipBounds { get { throw null; } }
        public void Clear(Color color) { throw null; }
        public void DrawLine(Pen pen, int x1, int y1, int x2, int y2) { throw null; }
        public void DrawRectangle(Pen pen, int x, int y, int width, int height) { throw null; }
        public void DrawRectangle(Pen pen, Rectangle rect) { throw null; }
        public void FillRectangle(Brush brush, int x, int y, int width, int height) { throw null; }
        public void FillRectangle(Brush brush, Rectangle rect) { throw null; }
        public void FillEllipse(Brush brush, int x, int y, int width, int height) { throw null; }
        public void FillRoundedRectangle(Brush brush, int x, int y, int width, int height, int radius) { throw null; }
        public void DrawRoundedRectangle(Pen pen, int x, int y, int width, int height, int radius) { throw null; }
        public void DrawString(string text, Font font, Brush brush, int x, int y) { throw null; }
        public SizeF MeasureString(string text, Font font) { throw null; }
        public void Dispose() { throw null; }
    }

    public class ClipRegion
    {
        public ClipRegion(Rectangle rect) { throw null; }
    }

    public static class BitmapUtility
    {
        public static Android.Graphics.Bitmap CreateBitmap(int width, int height) { throw null; }
    }

    public abstract class Brush { }
    public class SolidBrush : Brush
    {
        public SolidBrush(Color color) { throw null; }
    }

    public class Pen
    {
        public Pen(Color color) { throw null; }
        public Pen(Color color, float width) { throw null; }
        public Color Color { get { throw null; } }
        public DashStyle DashStyle { set { throw null; } }
    }
    public enum DashStyle { Solid }

    public class Font
    {
        public Font(FontFamily family, float size, FontStyle style) { throw null; }
        public Font(FontFamily family, float size, FontStyle style, GraphicsUnit unit) { throw null; }
        public FontFamily FontFamily { get { throw null; } }
        public float Size { get { throw null; } }
        public int Height { get { throw null; } }
        public FontStyle Style { get { throw null; } }
    }
    public class FontFamily
    {
        public static FontFamily GenericMonospace { get { throw null; } }
    }
    [Flags]
    public enum FontStyle { Regular = 0, Bold = 1, Italic = 2 }
    public enum GraphicsUnit { Pixel }
}
