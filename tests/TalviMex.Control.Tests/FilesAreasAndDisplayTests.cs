/*
 * Runs the example program's scripted commands end to end to check file round trips, locked areas,
 * text regions with notes, region colours and drawing. Run clears DataFiles' cached plug-in list
 * so that the example's file plug-in is found, then fails on any "line N:" error in the output and
 * returns the printed text. Tests then search the printed region lists, read the saved file, or
 * open it into a fresh sheet through DataFiles, Worksheet.Test or the drawing calls.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalviMex.Manager;
using Xunit;
using Bitmap = Android.Graphics.Bitmap;

namespace TalviMex.Control.Tests
{
    public class FilesAreasAndDisplayTests
    {
        // Runs an example script; a failing step shows as "line N: ...".
        static string Run(params string[] steps)
        {
            // The cache is cleared on every run because an earlier test may have built it without
            // the example's plug-in.
            typeof(DataFiles).GetField("handleFileTypesPlugins", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            var output = new StringWriter();
            TalviMex.Example.Program.Run(new StringReader(string.Join("\n", steps)), output);
            // '\r' is removed so that the patterns can rely on '\n' alone.
            string text = output.ToString().Replace("\r", "");
            Assert.DoesNotMatch(@"(?m)^line \d+:", text);
            return text;
        }

        [Fact]
        public void TestComparesTheStoredAnswersAndErrorsWithAFreshEvaluation()
        {
            string file = Path.Combine(Path.GetTempPath(), "sheet-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            try
            {
                // y= makes y:# whose evaluation ends in an error; the file keeps it.
                Run("click 20 20", "type x:2", "key Enter", "click 20 80", "type x+3=", "key Enter",
                    "click 20 140", "type y=", "key Enter", "evaluate", "save " + file);
                string log;
                // Worksheet.Test opens the file, evaluates it again and compares the result with
                // the stored answers and errors, writing the differences to log.
                Assert.True(Worksheet.Test(Helpers.NewSheet(), file, 10000, out log), log);

                // The stored answer 5 is replaced by 6 in the file text, so the fresh evaluation
                // disagrees and the log shows both forms.
                File.WriteAllText(file, File.ReadAllText(file).Replace(">5<", ">6<"));
                Assert.False(Worksheet.Test(Helpers.NewSheet(), file, 10000, out log));
                Assert.Contains("Expected: x+3=6@#, actual: x+3=5@#", log);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FocusedAreaTakesKeysAndALockedOneOpensOnlyWithItsPassword()
        {
            string text = Run("click 20 100", "menu area_insert", "type a", "key Ctrl+Enter", "click 400 400", "click 5 100", "list", "key Ctrl+Enter", "list",
                "lock pw", "password no", "expand", "password pw", "expand", "unlock pw", "list");
            // Each list printout starts with "N region(s)", and splitting before those headers
            // gives one piece per list. Output printed after a list, such as the wrong-password
            // message, falls into that list's piece.
            string[] lists = Regex.Split(text, @"(?m)^(?=\d+ region\(s\))").Where(s => s.Length > 0).ToArray();
            // A tap on the collapsed top's edge leaves it in place. The typed "a" is the area's title (a region from the example's "text" plug-in).
            Assert.Contains("0: area at 0,100 | \"a\" | collapsed\n", lists[0]);
            Assert.Contains("0: area at 0,100 | \"a\" | expanded\n", lists[1]);
            Assert.Contains("message: The password is not correct.", lists[1]);
            // After unlocking, the list shows the top and the bottom, at y 130, both expanded.
            Assert.Contains("0: area at 0,100 | \"a\" | expanded\n1: area at 0,130 | \"\" | expanded\n", lists[2]);
        }

        [Fact]
        public void SpaceTurnsAWordIntoTextAndARegionTakesANote()
        {
            string file = Path.Combine(Path.GetTempPath(), "sheet-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            try
            {
                // The same two lines must appear twice: once in the list before saving and once
                // after reopening the file.
                string text = Run("click 20 20", "type Hello", "key Space", "type world", "key Enter",
                    "click 20 100", "type x:2", "key Enter", "click 22 105", "menu evaluable_show_description", "type a note", "key Enter",
                    "list", "save " + file, "clear", "open " + file, "list");
                // Both kept in the file.
                Assert.Equal(2, Regex.Matches(text, "0: text at 20,20 \\| \"Hello world\"\n1: math at 20,100 \\| x:2 \\| \"a note\"\n").Count);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ProtectedCopyOfALockedAreaHasAPasswordOfItsOwn()
        {
            string first = Path.Combine(Path.GetTempPath(), "sheet-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            string second = Path.Combine(Path.GetTempPath(), "sheet-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            try
            {
                // The example's file plug-in saves a locked area as its protected copy, which stays shut.
                string text = Run("click 20 100", "menu area_insert", "type a", "lock pw", "save " + first, "save " + second,
                    "open " + first, "click 5 100", "password pw", "expand", "list");
                // Opening the first file and giving "pw" still leaves the area collapsed and
                // locked.
                Assert.Contains("0: area at 0,100 | \"a\" | collapsed | locked\n", text);
                // Reads the first password attribute from a saved file.
                string password(string file) => Regex.Match(File.ReadAllText(file), "password=\"([^\"]+)\"").Groups[1].Value;
                // Two saves of the same locked area write different passwords.
                Assert.NotEqual(password(first), password(second));
            }
            finally
            {
                File.Delete(first);
                File.Delete(second);
            }
        }

        [Fact]
        public void AnswerOpenedFromAFileKeepsItsTermsWhenItsFormatChanges()
        {
            string file = Path.Combine(Path.GetTempPath(), "sheet-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            try
            {
                // Not evaluable, so the opened answer holds only the terms that the file keeps.
                string text = Run("click 20 20", "type 2/3=", "key Enter", "click 22 30", "menu evaluable_evaluation",
                    "save " + file, "open " + file, "click 22 30", "answer decimals 2", "list");
                // After "answer decimals 2" the answer still reads 0.6667 with four places.
                Assert.Contains("0: math at 20,20 | 2/3=0.6667@# | answer 0.6667 | not evaluable\n", text);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void NewRegionsTakeTheDefaultColour()
        {
            Worksheet ws = Helpers.NewSheet();
            // Once green is set as the default colour, the next region typed takes it.
            ws.SetRegionColor(Color.Green, 0);
            ws.Insert("x");
            Assert.Equal(Color.Green.ToArgb(), ws.CurrentRegion.TextColor.ToArgb());
        }

        [Fact]
        public void BlackTextSurvivesSaveAndOpenWithAnotherDefaultColour()
        {
            string file = Path.Combine(Path.GetTempPath(), "sheet-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            try
            {
                Run("click 20 20", "type x", "key Enter", "save " + file);
                Worksheet ws = Helpers.NewSheet();
                // Blue is set as the new default before opening, yet the saved region comes back
                // in the regular text colour.
                ws.SetRegionColor(Color.Blue, 0);
                Assert.True(DataFiles.OpenFileType(ws, new FileContext(ws.SessionProfile, file)));
                var e = ws.GetRegionsEnumerator();
                Assert.True(e.MoveNext());
                Assert.Equal(TalviMexColors.RegularText.ToArgb(), e.Current.TextColor.ToArgb());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PageViewFindsThePointersPageAndZoomScalesTheDrawing()
        {
            Worksheet ws = Helpers.NewSheet();
            // A 400×300 view with the grid turned off, so that only text is dark.
            ws.Layout(0, 0, 400, 300);
            ws.DrawGrid = false;
            ws.UpdatePageModel(PageModelViewMode.DrawingPages);
            // One page height plus 300 puts the pointer on the second page, index 1.
            ws.Pointer.Location = new Point(20, ws.PageModel.CanvasSize.Height + 300);
            foreach (char c in "x:2\r")
                ws.Insert(c.ToString());
            Assert.Equal(1, ws.GetCurrentPageIndex());
            // The pointer's location context names the same page.
            ws.UpdatePageModel(PageModelViewMode.DrawingPages);
            Assert.Equal(1, ws.CurrentContext.PageIndex);

            ws = Helpers.NewSheet();
            ws.Layout(0, 0, 400, 300);
            ws.DrawGrid = false;
            ws.Pointer.Location = new Point(80, 60);
            foreach (char c in "x:2")
                ws.Insert(c.ToString());
            ws.Insert("\r");
            // Dark (text) pixels right of x 150 and below y 100: none at scale 1.
            int[] inked = new int[2];
            for (int i = 0; i < 2; i++)
            {
                // The same region typed at (80,60) is drawn at scale 1, then scale 2, and only the
                // doubled drawing reaches past x 150 and y 100.
                ws.ScaleFactor = i + 1;
                Bitmap bitmap = Bitmap.CreateBitmap(400, 300, Bitmap.Config.Argb8888);
                ws.Draw(new Android.Graphics.Canvas(bitmap));
                using (var image = Helpers.Image(bitmap))
                    for (int x = 150; x < 300; x++)
                        for (int y = 100; y < 250; y++)
                        {
                            Color pixel = image.GetPixel(x, y);
                            // Counts pixels that are visible and dark, with an RGB sum below 300.
                            if (pixel.A > 0 && pixel.R + pixel.G + pixel.B < 300)
                                inked[i]++;
                        }
            }
            Assert.Equal(0, inked[0]);
            Assert.True(inked[1] > 0);
        }
    }
}
