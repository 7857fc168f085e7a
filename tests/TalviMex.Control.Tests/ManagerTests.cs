/*
 * Checks the manager layer through its public calls: the cursor-part text state, the paint
 * context's measuring and drawing onto a real bitmap, and the worksheet's handling of Android
 * touches and keys. Each paint test builds its own context over a fresh bitmap with
 * NewPaintContext. It checks results by counting non-white pixels or by sampling colours read back
 * through the bitmap's PNG. The worksheet test sends each key as a down and up pair. It also reads
 * and clears the shared GlobalProfile shift flag, so it ends with that flag off.
 */
using System.Collections.Generic;
using System.Drawing;
using Android.Views;
using TalviMex.Manager;
using Xunit;
using static TalviMex.Control.Tests.Helpers;
using Bitmap = Android.Graphics.Bitmap;
using Brush = TalviMex.Manager.Brush;
using Font = TalviMex.Manager.Font;
using FontFamily = TalviMex.Manager.FontFamily;
using FontStyle = TalviMex.Manager.FontStyle;
using Graphics = TalviMex.Manager.Graphics;
using GraphicsUnit = TalviMex.Manager.GraphicsUnit;
using Pen = TalviMex.Manager.Pen;
using SolidBrush = TalviMex.Manager.SolidBrush;

namespace TalviMex.Control.Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// Makes a context with one red brush and one blue pen, drawing onto the given bitmap and
        /// clipped to width by height from the origin.
        /// </summary>
        static PaintContext NewPaintContext(SessionProfile profile, Bitmap bitmap, int width, int height)
        {
            // The blue pen is the colour the bracket test samples, so changing it breaks that
            // assertion.
            var context = new PaintContext(profile, new Brush[] { new SolidBrush(Color.Red) }, new Pen[] { new Pen(Color.Blue) }, null)
            {
                Graphics = Graphics.FromImage(bitmap),
                ClipRectangle = new Rectangle(0, 0, width, height),
                TextColor = TalviMexColors.RegularText,
            };
            // NormalFont is set after construction as a 20 px monospace font; the font-size test
            // sets it the same way again after changing the profile.
            context.NormalFont = new Font(FontFamily.GenericMonospace, 20, FontStyle.Regular, GraphicsUnit.Pixel);
            return context;
        }

        [Fact]
        public void TermTextState_SplitsTextIntoCursorPartsAndEditsByPart()
        {
            var profile = new SessionProfile();

            // A quoted text with the cursor inside it: one part per character.
            var state = new TermTextManager.TermTextState(profile, "\"ab\"", 1);
            // With "\"ab\"" the parts are the two quotes and the two letters. Remove and Insert
            // each return a new string and leave the state as it was: Insert(1, "x") works on the
            // original "\"ab\"", not on the result of Remove.
            Assert.Equal(4, state.Count);
            Assert.True(state.IsText);
            Assert.Equal("\"b\"", state.Remove(1, 1));
            Assert.Equal("\"xb\"", state.Insert(1, "x"));

            // The cursor on the closing quote, or no cursor, is outside the text.
            Assert.False(new TermTextManager.TermTextState(profile, "\"ab\"", 3).IsText);
            Assert.False(new TermTextManager.TermTextState(profile, "\"ab\"", -1).IsText);

            // A surrogate pair and a letter with a combining mark are one part each.
            Assert.Equal(3, new TermTextManager.TermTextState(profile, "x\U0001D466e\u0301", 0).Count);
            // Empty input gives no parts at all.
            Assert.Equal(0, new TermTextManager.TermTextState(profile, "", 0).Count);
        }

        [Fact]
        public void PaintContext_MeasuresOperatorsAndTextWithTheProfileFonts()
        {
            var profile = new SessionProfile();
            // A 1 by 1 bitmap is enough because this test only measures.
            var context = NewPaintContext(profile, BitmapUtility.CreateBitmap(1, 1), 1, 1);

            string glyph;
            SizeF plus, small;
            Assert.True(context.GetSymbolByOperator("+", out glyph, out plus));
            Assert.Equal("+", glyph);
            Assert.True(plus.Width > 0 && plus.Height > 0);
            // An operator with no symbol returns false and an empty size.
            Assert.False(context.GetSymbolByOperator("/", out glyph, out small));
            Assert.Equal(SizeF.Empty, small);

            // Longer text is wider; a larger size is taller; empty text has no size.
            SizeF shortText = context.MeasureString("ab", context.OperatorFont), longText = context.MeasureString("abcdef", context.OperatorFont);
            // In the monospace font six letters are about three times as wide as two, so "more
            // than twice" holds, and a single line keeps the same height.
            Assert.True(longText.Width > shortText.Width * 2);
            Assert.Equal(shortText.Height, longText.Height);
            // Size 40 against the 20 px base font must give more than 1.5 times the height.
            Assert.True(context.MeasureEquationString("ab", 40, TermType.Operator).Height > shortText.Height * 1.5);
            Assert.Equal(SizeF.Empty, context.MeasureString("", context.OperatorFont));

            // A new session font size gives larger operator fonts.
            profile.Update(new SessionOptions { FontHeight = 30 });
            context.NormalFont = new Font(FontFamily.GenericMonospace, 30, FontStyle.Regular, GraphicsUnit.Pixel);
            Assert.True(context.MeasureString("ab", context.OperatorFont).Width > shortText.Width);
        }

        [Fact]
        public void PaintContext_DrawsOperatorsAndBracketsOntoABitmap()
        {
            var profile = new SessionProfile();
            Bitmap bitmap = BitmapUtility.CreateBitmap(60, 40);
            var context = NewPaintContext(profile, bitmap, 60, 40);
            // Cleared to white so that Inked starts at zero and counts only what the following
            // calls draw.
            context.Graphics.Clear(Color.White);
            Assert.Equal(0, Inked(bitmap));

            context.DrawOperator("=", 5, 5, Point.Empty, 30, 0, false);
            int afterOperator = Inked(bitmap);
            Assert.True(afterOperator > 5);

            var mem = new DrawMemory("x", TermType.Operand) { Location = new Point(30, 0) };
            // The bracket is drawn beside the term placed at x = 30 with height 30. Its stroke
            // should cross (32, 15), two pixels right of that x and halfway down, in the pen's
            // blue.
            context.CustomParenthesisDrawing(20, FontStyle.Regular, 0, 0, 0, mem, 30, "(");
            Assert.True(Inked(bitmap) > afterOperator + 10);
            Assert.Equal(Color.Blue.ToArgb(), Image(bitmap).GetPixel(32, 15).ToArgb());
        }

        [Fact]
        public void PaintContext_MeasuresAndDrawsTermsInTheirKindsBrush()
        {
            var profile = new SessionProfile();
            Bitmap bitmap = BitmapUtility.CreateBitmap(120, 60);
            var context = NewPaintContext(profile, bitmap, 120, 60);

            // The last argument is where the subscript starts: -1 means none, and 1 splits "x.1"
            // into the body "x" and the subscript "1".
            SizeF x = context.MeasureTerm(new DrawMemory("x", TermType.Operand), "x", false, -1);
            SizeF xyz = context.MeasureTerm(new DrawMemory("xyz", TermType.Operand), "xyz", false, -1);
            SizeF indexed = context.MeasureTerm(new DrawMemory("x.1", TermType.Operand), "x.1", false, 1);
            Assert.True(x.Width > 0 && x.Height > 0);
            Assert.True(xyz.Width > x.Width);
            // The subscript goes after the body and one index font size lower.
            Assert.True(indexed.Width > x.Width && indexed.Height > x.Height);

            // Quoted text is drawn with the profile's string brush, here dark green.
            context.Graphics.Clear(Color.White);
            var text = new DrawMemory("\"ab\"", TermType.Operand) { Location = new Point(5, 5) };
            context.DrawTerm(text, "ab", 0, 0, 0, false);
            Assert.True(Inked(bitmap) > 20);
            var image = Image(bitmap);
            bool green = false;
            // Both loops stop at the first dark green pixel; any one such pixel is enough.
            for (int i = 0; i < 120 && !green; i++)
                for (int j = 0; j < 60 && !green; j++)
                    green = image.GetPixel(i, j).ToArgb() == Color.DarkGreen.ToArgb();
            Assert.True(green);
        }

        [Fact]
        public void PaintContext_DrawsATermWhoseSubscriptStartsPastItsTextWhole()
        {
            Bitmap bitmap = BitmapUtility.CreateBitmap(120, 60);
            var context = NewPaintContext(new SessionProfile(), bitmap, 120, 60);
            context.Graphics.Clear(Color.White);
            // Measuring takes such a start as no subscript; drawing does the same.
            var mem = new DrawMemory("x.1", TermType.Operand) { Location = new Point(5, 5), IndexStart = 3 };
            // IndexStart 3 equals the length of "x.1", so measuring from 3 must give the same size
            // as measuring with no subscript.
            Assert.Equal(context.MeasureTerm(mem, "x.1", false, -1), context.MeasureTerm(mem, "x.1", false, 3));
            context.DrawTerm(mem, "x.1", 0, 0, 0, false);
            Assert.True(Inked(bitmap) > 20);
        }

        /// <summary>
        /// Sends a down and an up event for the same key and meta state, as a real key press does.
        /// </summary>
        static void Key(View view, Keycode code, MetaKeyStates meta = MetaKeyStates.None)
        {
            view.OnKeyDown(code, new KeyEvent(0, 0, KeyEventActions.Down, code, 0, meta));
            view.OnKeyUp(code, new KeyEvent(0, 0, KeyEventActions.Up, code, 0, meta));
        }

        [Fact]
        public void Worksheet_MovesItsPointerByAndroidTouchesAndKeys()
        {
            var sheet = NewSheet();
            // The sheet needs a size and focus before it takes touches and keys.
            sheet.Layout(0, 0, 300, 200);
            sheet.RequestFocus();
            Assert.True(sheet.Focused);

            sheet.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 57, 43, MetaKeyStates.None));
            sheet.OnTouchEvent(MotionEvent.Obtain(0, 10, MotionEventActions.Up, 57, 43, MetaKeyStates.None));
            // The start point is read back from the sheet rather than taken as (57, 43), so the
            // test does not depend on how a tap is placed.
            Point start = sheet.Pointer.Location;

            Key(sheet, Keycode.DpadRight);
            Key(sheet, Keycode.DpadDown);
            // Each arrow key moves the pointer 10 px here.
            Assert.Equal(new Point(start.X + 10, start.Y + 10), sheet.Pointer.Location);
            // Enter moves down a line; Back (Del) moves up a line; Space steps right.
            Key(sheet, Keycode.Enter);
            Key(sheet, Keycode.Enter);
            Key(sheet, Keycode.Del);
            Key(sheet, Keycode.Space);
            // From (+10, +10), two Enters give y +30, Del takes it back to +20, and Space moves x
            // to +20.
            Assert.Equal(new Point(start.X + 20, start.Y + 20), sheet.Pointer.Location);
            // Shift+Enter is a command on key down only, so it moves one line, not two.
            Key(sheet, Keycode.Enter, MetaKeyStates.ShiftOn);
            Assert.Equal(new Point(start.X + 20, start.Y + 30), sheet.Pointer.Location);
            // The shift flag stays set after Shift+Enter until a shift key event clears it.
            Assert.True(GlobalProfile.IsShiftKeyPressed);
            Key(sheet, Keycode.ShiftLeft);
            Assert.False(GlobalProfile.IsShiftKeyPressed);
        }
    }
}
