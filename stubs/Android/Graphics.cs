// Stand-in for the Android platform (Mono.Android): only the members this project calls.
// Drawing and text measuring are handed on to System.Drawing, so they are real.
using System;
using System.Collections.Generic;
using System.IO;
using SD = System.Drawing;
using SD2 = System.Drawing.Drawing2D;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb)
        {
            this.A = (byte)(argb >> 24);
            this.R = (byte)(argb >> 16);
            this.G = (byte)(argb >> 8);
            this.B = (byte)argb;
        }

        public byte A, R, G, B;

        public int ToArgb()
        {
            return (this.A << 24) | (this.R << 16) | (this.G << 8) | this.B;
        }
    }

    public class Rect
    {
        public Rect(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public int Left, Top, Right, Bottom;
        public int Width() { return this.Right - this.Left; }
        public int Height() { return this.Bottom - this.Top; }
    }

    public class Bitmap
    {
        public sealed class Config
        {
            public static readonly Config Argb8888 = new Config();
        }

        public sealed class CompressFormat
        {
            public static readonly CompressFormat Png = new CompressFormat();
        }

        internal readonly SD.Bitmap Image;

        Bitmap(int width, int height)
        {
            this.Image = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap(width, height);
        }

        /// <summary>Writes the bitmap to the stream; PNG is the one format here.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Format and quality are ignored and the image is always saved as PNG, where Android's
            // Compress writes JPEG or WEBP when those formats are asked for.
            lock (this.Image) this.Image.Save(stream, SD.Imaging.ImageFormat.Png);
            return true;
        }
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public class Typeface
    {
        internal readonly SD.FontFamily Family;
        internal readonly TypefaceStyle Style;

        Typeface(SD.FontFamily family, TypefaceStyle style)
        {
            this.Family = family;
            this.Style = style;
        }

        /// <summary>Android's generic names "monospace", "serif" and "sans-serif", or an installed family.</summary>
        public static Typeface Create(string familyName, TypefaceStyle style)
        {
            SD.FontFamily family;
            switch (familyName)
            {
                case "monospace": family = SD.FontFamily.GenericMonospace; break;
                case "serif": family = SD.FontFamily.GenericSerif; break;
                case "sans-serif": case null: family = SD.FontFamily.GenericSansSerif; break;
                default:
                    try { family = new SD.FontFamily(familyName); }
                    catch (ArgumentException) { family = SD.FontFamily.GenericSansSerif; }
                    break;
            }
            return new Typeface(family, style);
        }
    }

    public class Paint
    {
        public enum Style { Fill, Stroke }

        static readonly SD.Graphics measurer = SD.Graphics.FromImage(new SD.Bitmap(1, 1));
        SD.Font font;
        Typeface typeface = Typeface.Create(null, TypefaceStyle.Normal);
        float textSize = 12;
        Style style = Style.Fill;

        public Color Color { get; set; }
        public float StrokeWidth { get; set; }
        public bool AntiAlias { get; set; }

        public float TextSize
        {
            get { return this.textSize; }
            set { this.textSize = value; this.font = null; }
        }

        public void SetStyle(Style style) { this.style = style; }

        public Typeface SetTypeface(Typeface typeface)
        {
            this.typeface = typeface;
            this.font = null;
            return typeface;
        }

        internal bool IsStroke { get { return this.style == Style.Stroke; } }

        internal SD.Font Font
        {
            get
            {
                if (this.font == null)
                    this.font = new SD.Font(this.typeface.Family, Math.Max(this.textSize, 0.1f), (SD.FontStyle)this.typeface.Style, SD.GraphicsUnit.Pixel);
                return this.font;
            }
        }

        internal SD.Color SystemColor { get { return SD.Color.FromArgb(this.Color.ToArgb()); } }

        float Metric(Func<SD.FontFamily, SD.FontStyle, int> metric)
        {
            SD.Font f = this.Font;
            return this.textSize * metric(f.FontFamily, f.Style) / f.FontFamily.GetEmHeight(f.Style);
        }

        /// <summary>The distance above the baseline, negative as on Android.</summary>
        public float Ascent() { return -Metric((family, s) => family.GetCellAscent(s)); }
        public float FontSpacing { get { return Metric((family, s) => family.GetLineSpacing(s)); } }

        /// <summary>The advance width of the text.</summary>
        public float MeasureText(string text)
        {
            // Null text gives 0 here, where Android's measureText throws.
            if (string.IsNullOrEmpty(text)) return 0;
            using (var format = new SD.StringFormat(SD.StringFormat.GenericTypographic))
            {
                format.FormatFlags |= SD.StringFormatFlags.MeasureTrailingSpaces;
                lock (measurer) return measurer.MeasureString(text, this.Font, SD.PointF.Empty, format).Width;
            }
        }
    }

    public class Canvas
    {
        readonly Bitmap bitmap;
        readonly SD.Graphics g;
        readonly Stack<SD2.GraphicsState> saved = new Stack<SD2.GraphicsState>();

        public Canvas(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            this.g = SD.Graphics.FromImage(bitmap.Image);
            this.g.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
        }

        public int Save()
        {
            lock (this.bitmap.Image) this.saved.Push(this.g.Save());
            return this.saved.Count;
        }

        public void RestoreToCount(int saveCount)
        {
            lock (this.bitmap.Image)
                while (this.saved.Count >= saveCount && this.saved.Count > 0)
                    this.g.Restore(this.saved.Pop());
        }

        public void Scale(float sx, float sy)
        {
            lock (this.bitmap.Image) this.g.ScaleTransform(sx, sy);
        }

        public bool ClipRect(Rect rect)
        {
            lock (this.bitmap.Image)
            {
                this.g.IntersectClip(new SD.Rectangle(rect.Left, rect.Top, rect.Width(), rect.Height()));
                return !this.g.IsClipEmpty;
            }
        }

        public Rect ClipBounds
        {
            get
            {
                lock (this.bitmap.Image)
                {
                    SD.RectangleF r = this.g.VisibleClipBounds;
                    return new Rect((int)r.Left, (int)r.Top, (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
                }
            }
        }

        public void DrawColor(Color color)
        {
            // Clear replaces every pixel with the color, so a translucent color is not blended
            // over the picture as Android's drawColor does in source-over mode.
            lock (this.bitmap.Image) this.g.Clear(SD.Color.FromArgb(color.ToArgb()));
        }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            Draw(paint, (pen, brush) => this.g.DrawLine(pen, startX, startY, stopX, stopY));
        }

        public void DrawRect(float left, float top, float right, float bottom, Paint paint)
        {
            Draw(paint, (pen, brush) =>
            {
                if (paint.IsStroke) this.g.DrawRectangle(pen, left, top, right - left, bottom - top);
                else this.g.FillRectangle(brush, left, top, right - left, bottom - top);
            });
        }

        public void DrawOval(float left, float top, float right, float bottom, Paint paint)
        {
            Draw(paint, (pen, brush) =>
            {
                if (paint.IsStroke) this.g.DrawEllipse(pen, left, top, right - left, bottom - top);
                else this.g.FillEllipse(brush, left, top, right - left, bottom - top);
            });
        }

        public void DrawRoundRect(float left, float top, float right, float bottom, float rx, float ry, Paint paint)
        {
            using (var path = new SD2.GraphicsPath())
            {
                float w = Math.Min(2 * rx, right - left), h = Math.Min(2 * ry, bottom - top);
                path.AddArc(left, top, w, h, 180, 90);
                path.AddArc(right - w, top, w, h, 270, 90);
                path.AddArc(right - w, bottom - h, w, h, 0, 90);
                path.AddArc(left, bottom - h, w, h, 90, 90);
                path.CloseFigure();
                Draw(paint, (pen, brush) =>
                {
                    if (paint.IsStroke) this.g.DrawPath(pen, path);
                    else this.g.FillPath(brush, path);
                });
            }
        }

        /// <summary>Draws the text with its baseline at y, as Android does.</summary>
        public void DrawText(string text, float x, float y, Paint paint)
        {
            // The brush always fills the glyphs, so a Stroke-style paint gives filled text here,
            // where Android draws outlined text.
            Draw(paint, (pen, brush) => this.g.DrawString(text, paint.Font, brush, x, y + paint.Ascent(), SD.StringFormat.GenericTypographic));
        }

        void Draw(Paint paint, Action<SD.Pen, SD.Brush> draw)
        {
            lock (this.bitmap.Image)
            {
                this.g.SmoothingMode = paint.AntiAlias ? SD2.SmoothingMode.AntiAlias : SD2.SmoothingMode.None;
                // A stroke width of 0 gives a one-unit pen that grows with the Scale transform,
                // where Android draws a zero width as a hairline of one device pixel.
                using (var brush = new SD.SolidBrush(paint.SystemColor))
                using (var pen = new SD.Pen(paint.SystemColor, Math.Max(paint.StrokeWidth, 1)))
                    draw(pen, brush);
            }
        }
    }
}
