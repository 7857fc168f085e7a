using System.Drawing;
using System.Linq;
using TalviMex.Manager;
using Xunit;
using static TalviMex.Control.Tests.Helpers;

namespace TalviMex.Control.Tests
{
    public class MathPainterTests
    {
        // A focused math region, laid out as the worksheet does, that gets each key as a command.
        static MathRegion Type(params string[] keys)
        {
            var region = new MathRegion(new SessionProfile());
            region.InitLayout();
            region.Focused = true;
            foreach (string key in keys)
                region.OnCommandSend(key);
            return region;
        }

        static void Click(RegionBase region, int x, int y)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            region.OnMouseDown(e);
            region.OnMouseUp(e);
        }

        [Fact]
        public void TypingBuildsPostfixTermsAndLayout()
        {
            MathRegion definition = Type("x", ":", "2", "\r");
            Assert.Equal("x 2 :", Texts(definition.Terms));
            Assert.False(definition.Focused);

            // The new operator climbs past "3" only as far as the "+" that it binds tighter than.
            MathRegion sum = Type("2", "+", "3", "*", "4"), two = Type("2");
            Assert.Equal("2 3 4 * +", Texts(sum.Terms));
            Assert.Equal(new[] { 2, 0 }, sum.CurrentTermIndexes);
            Assert.True(sum.Size.Width > two.Size.Width);

            // A fraction stacks its parts: taller than the row and centred on its bar.
            MathRegion fraction = Type("1", "/", "2");
            Assert.Equal("1 2 /", Texts(fraction.Terms));
            Assert.True(fraction.Size.Height > 2 * two.Size.Height - 16);
        }

        [Fact]
        public void ClickPutsTheCursorInTheTermUnderIt()
        {
            MathRegion sum = Type("2", "+", "3", "*", "4");
            // The cursor after "3" tells where "3" is drawn; the region's rectangles include its 4 px inset.
            sum.CurrentTermIndexes = new[] { 1, 0 };
            Rectangle after3 = sum.CurrentCursorLocation;
            sum.CurrentTermIndexes = new[] { 4, 0 };
            Click(sum, after3.X - 4 - 2, after3.Y - 4 + after3.Height / 2);
            Assert.Equal(new[] { 1, 0 }, sum.CurrentTermIndexes);

            // Left of "2" the cursor goes before it; typing there puts the digits in front.
            Click(sum, 0, after3.Y - 4 + after3.Height / 2);
            Assert.Equal(new[] { 0, -1 }, sum.CurrentTermIndexes);
            sum.OnCommandSend("1");
            Assert.Equal("12 3 4 * +", Texts(sum.Terms));
        }

        [Fact]
        public void PaintedRegionShowsItsText()
        {
            MathRegion sum = Type("2", "+", "3", "*", "4", "\r"), two = Type("2", "\r");
            int inkSum = Inked(sum.DrawToBitmap()), inkTwo = Inked(two.DrawToBitmap());
            Assert.True(inkTwo > 10);
            Assert.True(inkSum > 2 * inkTwo);
        }

        [Fact]
        public void AnswerUnitsAndLineBreaksJoinTheLayout()
        {
            // "=" adds a placeholder answer, merged as "input answer units @ =".
            MathRegion region = Type("a", "+", "b", "=");
            Assert.Equal("a b + # # @ =", Texts(region.Terms));
            Assert.True(region.Size.Width > Type("a", "+", "b").Size.Width);

            // Shift+Enter breaks "a+(b+c)" as "(a+b)+c" after "a"; the second line makes it taller.
            region = Type("a", "+", "b", "+", "c");
            int width = region.Size.Width, height = region.Size.Height;
            GlobalProfile.IsShiftKeyPressed = true;
            try
            {
                region.OnCommandSend("\r");
            }
            finally
            {
                GlobalProfile.IsShiftKeyPressed = false;
            }
            Assert.Equal("a b + c +", Texts(region.Terms));
            Assert.True(region.Size.Height > height);
            Assert.True(region.Size.Width < width);
        }

        [Fact]
        public void SeparatorAndSelectionFollowTheTree()
        {
            // The separator climbs from the cursor to the enclosing function and adds an argument.
            MathRegion region = Type("sin(", "1", ";", "2");
            Assert.Equal("1 2 sin", Texts(region.Terms));
            Assert.Equal(2, region.Terms[2].ArgsCount);

            // SLEFT widens the selection to whole subtrees: "b" alone, then "a*b".
            region = Type("c", "+", "a", "*", "b");
            region.OnCommandSend("SLEFT");
            Assert.Equal("b", Texts(region.GetSelectedItems()));
            region.OnCommandSend("SLEFT");
            Assert.Equal("a b *", Texts(region.GetSelectedItems()));

            // Dragging the mouse from "a" to "b" selects the same subtree.
            region = Type("c", "+", "a", "*", "b");
            region.CurrentTermIndexes = new[] { 1, 0 };
            Rectangle a = region.CurrentCursorLocation;
            region.CurrentTermIndexes = new[] { 2, 0 };
            Rectangle b = region.CurrentCursorLocation;
            int y = a.Y - 4 + a.Height / 2;
            region.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, a.X - 6, y, 0));
            region.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, b.X - 6, y, 0));
            Assert.Equal("a b *", Texts(region.GetSelectedItems()));

            // A deleted operator leaves "$"; an operator typed at the end of its left side takes its place.
            region = Type("a", "+", "b", "LEFT", "BACK");
            Assert.Equal("a b $", Texts(region.Terms));
            region.OnCommandSend("LEFT");
            region.OnCommandSend("-");
            Assert.Equal("a b -", Texts(region.Terms));
        }

        [Fact]
        public void FunctionWithNestedDefaultArgumentsKeepsTheTermsAround()
        {
            // A plug-in function whose defaults, 1+2 and 3, are two arguments in four terms.
            TalviMex.Math.Decision.dataFast.Add(new PluginInfo(null, null, string.Empty), new TermInfo("pair", T("1 2 +,2,o 3")));
            // Inserted whole on the right of "1+", and typed as a name and "(".
            MathRegion inserted = Type("1", "+", "pair(;;;"), typed = Type("1", "+", "p", "a", "i", "r", "(");
            Assert.Equal("1 # 2 + 3 pair +", Texts(inserted.Terms));
            Assert.Equal("1 1 2 + 3 pair +", Texts(typed.Terms));
            Assert.Equal(new[] { 2, 2 }, new[] { inserted.Terms[5].ArgsCount, typed.Terms[5].ArgsCount });
        }

        [Fact]
        public void TermsWithUnitsAndNoAnswerSetInputAndUnits()
        {
            var region = new MathRegion(new SessionProfile()) { Terms = T("1 2 +,2,o") };
            region.Terms = T("x 'm @,2,o");
            Assert.Equal("x", Texts(region.Terms));
            Assert.Equal("'m", Texts(region.Units));
        }

        [Fact]
        public void LeftRegionDrawsAsReopened()
        {
            // "2" selected (Shift+Left) in an evaluated "1+2=", then left as Enter leaves it.
            MathRegion region = Type("1", "+", "2", "=", "SLEFT");
            region.OnEvaluation(new TalviMex.Math.Store(new SessionProfile()));
            region.Focused = false;
            var reopened = new MathRegion(new SessionProfile()) { Terms = region.Terms.Select(t => new Term(t)).ToArray() };
            reopened.InitLayout();
            Assert.Equal("1 2 + 3 # @ =", Texts(reopened.Terms));
            Assert.Equal(reopened.Size, region.Size);
            using (var image = Image(region.DrawToBitmap()))
                for (int x = 0; x < image.Width; x++)
                    for (int y = 0; y < image.Height; y++)
                        Assert.NotEqual(Color.FromArgb(190, 215, 255).ToArgb(), image.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void SpecialCharacterNameShowsItsCharacter()
        {
            // Ctrl+K turns the mode on and off: "-" goes into the name as its code, one caret step.
            MathRegion region = Type("b");
            region.IsSpecCharsMode = true;
            region.OnCommandSend("-");
            region.IsSpecCharsMode = false;
            foreach (string key in new[] { "c", "LEFT", "LEFT", "x" })
                region.OnCommandSend(key);
            Assert.Equal(@"bx\002D\c", Texts(region.Terms));
            // Drawn as four characters, no wider than "bxxc".
            Assert.True(region.Size.Width <= Type("b", "x", "x", "c").Size.Width);
        }

        static void Drag(RegionBase region, int x, int y, int dx, int dy)
        {
            var press = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            region.OnMouseDown(press);
            region.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, x + dx, y + dy, 0));
            region.OnMouseUp(press);
        }

        [Fact]
        public void MatrixDragSidesResizeInputAndAnswer()
        {
            MathRegion matrix = Type("mat(2;2)");
            Assert.Equal("# # # # 2 2 mat", Texts(matrix.Terms));
            // The bottom right corner of the content (the region less its insets and caret room).
            int x = matrix.Size.Width - 10, y = matrix.Size.Height - 8;
            Assert.Equal(CursorType.SizeNWSE, matrix.GetCursorType(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)));
            Assert.Equal(CursorType.Default, matrix.GetCursorType(new MouseEventArgs(MouseButtons.None, 0, x / 2, y / 2, 0)));
            Drag(matrix, x, y, 200, 0);
            Term[] terms = matrix.Terms;
            int cols = int.Parse(terms[terms.Length - 2].Text);
            Assert.Equal("2", terms[terms.Length - 3].Text);
            Assert.True(cols > 2);
            Assert.Equal(2 * cols + 2, terms[terms.Length - 1].ArgsCount);

            // An evaluated 2x3 matrix: its answer's right side clips the columns shown.
            var profile = new SessionProfile();
            matrix = Type("mat(2;3)", "1", "RIGHT", "2", "RIGHT", "3", "RIGHT", "4", "RIGHT", "5", "RIGHT", "6", "=");
            matrix.OnEvaluation(new TalviMex.Math.Store(profile));
            matrix.Focused = false;
            matrix.PrePainter();
            Assert.Equal("1 2 3 4 5 6 2 3 mat 1 2 3 4 5 6 2 3 mat # @ =", Texts(matrix.Terms));
            x = matrix.Size.Width - 10;
            Assert.Equal(CursorType.SizeH, matrix.GetCursorType(new MouseEventArgs(MouseButtons.None, 0, x, matrix.Middle, 0)));
            Drag(matrix, x, matrix.Middle, -1000, 0);
            Assert.Equal(new Size(1, 2), matrix.Answer.ClipMatrix.Size);
            Assert.Equal("1 4 2 1 mat # @ =", Texts(matrix.Terms.Skip(9).ToArray()));
        }
    }
}
