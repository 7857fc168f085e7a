/*
 * Maps WinForms-style drawing calls onto an Android Canvas. Drawing calls build a fresh Paint from
 * a System.Drawing colour and turn width and height into the right and bottom edges that Android
 * expects. Setting Clip saves the canvas state and clips it, and the next set or Dispose restores
 * that state. Font converts its size to pixels and keeps one cached Paint for measuring, while
 * DrawString shifts text so that its top edge, not its baseline, lands at y.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Android.Graphics;
using Color = System.Drawing.Color;

namespace TalviMex.Manager
{
    /// <summary>
    /// WinForms-style drawing on an Android Canvas: coordinates are pixels, text is placed by its
    /// top-left corner.
    /// </summary>
    public class Graphics : IDisposable
    {
        /// <summary>
        /// The canvas that every call draws on; its save stack also holds the state that Clip
        /// restores.
        /// </summary>
        readonly Canvas canvas;
        ClipRegion clip;
        /// <summary>
        /// The save count returned when the current clip was applied; restoring to it drops that
        /// clip and anything saved after it.
        /// </summary>
        int clipSave;

        public Graphics(Canvas canvas)
        {
            this.canvas = canvas;
        }

        public static Graphics FromImage(Android.Graphics.Bitmap bitmap)
        {
            return new Graphics(new Canvas(bitmap));
        }

        /// <summary>The clip set last; null for none. Setting it replaces the previous clip.</summary>
        public ClipRegion Clip
        {
            get { return this.clip; }
            set
            {
                // Android can only narrow a clip, so the previous one is undone first; otherwise a
                // new, larger clip would still be cut down to the old one.
                if (this.clip != null)
                    this.canvas.RestoreToCount(this.clipSave);
                this.clip = value;
                if (value != null)
                {
                    // Save returns the count to restore to later, and the clip then applies to the
                    // state just saved.
                    this.clipSave = this.canvas.Save();
                    Rectangle r = value.Bounds;
                    this.canvas.ClipRect(new Rect(r.Left, r.Top, r.Right, r.Bottom));
                }
            }
        }

        public Rectangle ClipBounds
        {
            get
            {
                Rect r = this.canvas.ClipBounds;
                return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            }
        }

        /// <summary>
        /// Builds a new Paint per call; the colour goes through its 32-bit ARGB value, so alpha
        /// carries over.
        /// </summary>
        static Paint GetPaint(Color color, Paint.Style style, float width = 1)
        {
            var paint = new Paint { Color = new Android.Graphics.Color(color.ToArgb()), StrokeWidth = width };
            paint.SetStyle(style);
            return paint;
        }

        static Paint GetPaint(Pen pen)
        {
            return GetPaint(pen.Color, Paint.Style.Stroke, pen.Width);
        }

        /// <summary>
        /// Only SolidBrush is drawn: any other Brush subclass makes the cast throw
        /// InvalidCastException.
        /// </summary>
        static Paint GetPaint(Brush brush)
        {
            return GetPaint(((SolidBrush)brush).Color, Paint.Style.Fill);
        }

        public void Clear(Color color)
        {
            this.canvas.DrawColor(new Android.Graphics.Color(color.ToArgb()));
        }

        public void DrawLine(Pen pen, int x1, int y1, int x2, int y2)
        {
            this.canvas.DrawLine(x1, y1, x2, y2, GetPaint(pen));
        }

        /// <summary>The outline covers width + 1 by height + 1 pixels, as in WinForms.</summary>
        public void DrawRectangle(Pen pen, int x, int y, int width, int height)
        {
            // Android takes right and bottom edges, so x 10 with width 30 becomes left 10, right
            // 40.
            this.canvas.DrawRect(x, y, x + width, y + height, GetPaint(pen));
        }

        public void DrawRectangle(Pen pen, Rectangle rect)
        {
            DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void FillRectangle(Brush brush, int x, int y, int width, int height)
        {
            this.canvas.DrawRect(x, y, x + width, y + height, GetPaint(brush));
        }

        public void FillRectangle(Brush brush, Rectangle rect)
        {
            FillRectangle(brush, rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void FillEllipse(Brush brush, int x, int y, int width, int height)
        {
            Paint paint = GetPaint(brush);
            // Anti-aliasing is turned on only for ellipses here, smoothing their curved edge; the
            // other shapes draw without it.
            paint.AntiAlias = true;
            this.canvas.DrawOval(x, y, x + width, y + height, paint);
        }

        public void FillRoundedRectangle(Brush brush, int x, int y, int width, int height, int radius)
        {
            this.canvas.DrawRoundRect(x, y, x + width, y + height, radius, radius, GetPaint(brush));
        }

        public void DrawRoundedRectangle(Pen pen, int x, int y, int width, int height, int radius)
        {
            this.canvas.DrawRoundRect(x, y, x + width, y + height, radius, radius, GetPaint(pen));
        }

        public void DrawString(string text, Font font, Brush brush, int x, int y)
        {
            Paint paint = font.GetPaint(((SolidBrush)brush).Color);
            // DrawText puts the baseline at its y and Ascent is negative, so subtracting it moves
            // the baseline down until the text top sits at y: an ascent of -15 with y 100 gives a
            // baseline of 115.
            this.canvas.DrawText(text, x, y - paint.Ascent(), paint);
        }

        /// <summary>The advance width and the line height of the text; empty text measures 0 by 0.</summary>
        public SizeF MeasureString(string text, Font font)
        {
            if (string.IsNullOrEmpty(text))
                return SizeF.Empty;
            // Measures with the font's cached paint; the width is the advance of the text and the
            // height is the font's line spacing, whatever glyphs the text holds.
            Paint paint = font.MeasurePaint;
            return new SizeF(paint.MeasureText(text), paint.FontSpacing);
        }

        public void Dispose()
        {
            // Clearing the clip restores the canvas to the count saved when the clip was set; with
            // no clip set this does nothing.
            this.Clip = null;
        }
    }

    /// <summary>
    /// A clip is only a rectangle here.
    /// </summary>
    public class ClipRegion
    {
        public ClipRegion(Rectangle rect)
        {
            this.Bounds = rect;
        }

        public Rectangle Bounds { get; private set; }
    }

    public static class BitmapUtility
    {
        public static Android.Graphics.Bitmap CreateBitmap(int width, int height)
        {
            return Android.Graphics.Bitmap.CreateBitmap(width, height, Android.Graphics.Bitmap.Config.Argb8888);
        }
    }

    public abstract class Brush { }

    public class SolidBrush : Brush
    {
        public SolidBrush(Color color)
        {
            this.Color = color;
        }

        public Color Color { get; private set; }
    }

    public class Pen
    {
        public Pen(Color color) : this(color, 1)
        {
        }

        public Pen(Color color, float width)
        {
            this.Color = color;
            this.Width = width;
        }

        public Color Color { get; private set; }
        public float Width { get; private set; }
        /// <summary>Solid is the one style drawn.</summary>
        public DashStyle DashStyle { get; set; }
    }

    public enum DashStyle { Solid }

    public class Font
    {
        public Font(FontFamily family, float size, FontStyle style) : this(family, size, style, GraphicsUnit.Point)
        {
        }

        public Font(FontFamily family, float size, FontStyle style, GraphicsUnit unit)
        {
            this.FontFamily = family;
            this.Size = size;
            this.Style = style;
            this.Unit = unit;
        }

        public FontFamily FontFamily { get; private set; }
        /// <summary>The size in Unit.</summary>
        public float Size { get; private set; }
        public FontStyle Style { get; private set; }
        public GraphicsUnit Unit { get; private set; }

        /// <summary>The line spacing in pixels.</summary>
        public int Height
        {
            // Rounds the spacing up to whole pixels, e.g. 23.2 gives 24.
            get { return (int)System.Math.Ceiling(this.MeasurePaint.FontSpacing); }
        }

        /// <summary>
        /// Created on first use and then kept; always black, since only its metrics are read.
        /// </summary>
        Paint measurePaint;

        internal Paint MeasurePaint
        {
            get { return this.measurePaint ?? (this.measurePaint = GetPaint(Color.Black)); }
        }

        /// <summary>
        /// Returns a new anti-aliased paint in the given colour on each call. The style cast relies
        /// on Regular, Bold and Italic sharing the numbers of Android's Normal, Bold and Italic, so
        /// Bold | Italic = 3 gives bold italic. With a point size, 12 points become 16 pixels;
        /// TermDrawingStyle fonts use Pixel and keep their size.
        /// </summary>
        internal Paint GetPaint(Color color)
        {
            var paint = new Paint { Color = new Android.Graphics.Color(color.ToArgb()), AntiAlias = true };
            paint.SetTypeface(Typeface.Create(this.FontFamily.Name, (TypefaceStyle)this.Style));
            // A point is 1/72 inch; the stand-in screen has 96 pixels per inch.
            paint.TextSize = this.Unit == GraphicsUnit.Point ? this.Size * 96 / 72 : this.Size;
            return paint;
        }
    }

    public class FontFamily
    {
        internal FontFamily(string name)
        {
            this.Name = name;
        }

        /// <summary>An Android family name, e.g. "serif" or "sans-serif".</summary>
        public string Name { get; private set; }

        public static FontFamily GenericMonospace { get { return new FontFamily("monospace"); } }
    }

    [Flags]
    public enum FontStyle { Regular = 0, Bold = 1, Italic = 2 }

    public enum GraphicsUnit { Pixel, Point }
}
