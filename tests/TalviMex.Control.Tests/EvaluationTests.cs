/*
 * Drives whole worksheets: regions are typed at grid positions, a run evaluates them in vertical
 * order, and the tests check answers, errors, debugger hooks, region enumeration through areas,
 * and file opening and saving. The store a region or pointer sees holds only the definitions above
 * it, so placing regions on different grid rows fixes both the order and what is known. A file
 * plug-in defined here writes a settings line and one line per math region. DataFiles picks a
 * plug-in by the file's extension from GlobalProfile.Plugins, caching that choice in a private
 * static field that the tests clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math;
using Xunit;
using static TalviMex.Control.Tests.Helpers;

namespace TalviMex.Control.Tests
{
    public class EvaluationTests
    {
        /// <summary>
        /// Region positions are multiples of this size, so rows such as 1, 4 and 7 stay apart and
        /// in order.
        /// </summary>
        static readonly int Grid = GlobalProfile.CanvasGridSize;

        /// <summary>
        /// A host's worksheet-file plug-in: a line of settings, then one line per region with its
        /// location and terms.
        /// </summary>
        class SheetFiles : IPluginOpenFileTypes, IPluginSaveFileTypes
        {
            /// <summary>
            /// The one extension this instance claims. Two instances with different extensions show
            /// which one DataFiles chooses.
            /// </summary>
            readonly string extension;
            /// <summary>
            /// Call counts, read by the test to see which instance handled each file.
            /// </summary>
            public int Opened, Saved;

            public SheetFiles(string extension) { this.extension = extension; }
            /// <summary>
            /// A single file type for the extension, allowing open, save and update.
            /// </summary>
            public FileType[] FileTypesHandled => new[] { new FileType("sheet", new[] { extension }, FileBehavior.Open | FileBehavior.Save | FileBehavior.Update) };
            void IPlugin.Initialize() { }
            public void Dispose() { }

            /// <summary>
            /// Writes AutoEvaluation and OutputUnitsSystem separated by ';'. Then, for each region,
            /// it writes "X;Y;" and the terms as text,argument count,numeric type, joined by
            /// spaces. Every region is cast to MathRegion, so the sheet is expected to hold math
            /// regions only.
            /// </summary>
            public bool SaveFileType(Stream stream, RegionsEnumerator regions, FileContext context)
            {
                Saved++;
                // The writer is flushed but not disposed, which leaves the stream open for the
                // caller.
                var w = new StreamWriter(stream);
                w.WriteLine(context.AutoEvaluation + ";" + context.OutputUnitsSystem);
                while (regions.MoveNext())
                    w.WriteLine(regions.Current.Location.X + ";" + regions.Current.Location.Y + ";" +
                        string.Join(" ", ((MathRegion)regions.Current).Terms.Select(t => t.Text + "," + t.ArgsCount + "," + (int)t.Type)));
                w.Flush();
                return true;
            }

            /// <summary>
            /// Reads the format that SaveFileType writes. The first line restores the two settings,
            /// and each further line becomes a new math region at its saved location. A damaged
            /// file such as the single word "x" throws in bool.Parse, and the test expects
            /// DataFiles to report false for it.
            /// </summary>
            public bool OpenFileType(Stream stream, List<RegionBase> regions, FileContext context)
            {
                Opened++;
                // Dropping empty entries skips the trailing newline, and Trim later removes any
                // '\r' left by WriteLine.
                var lines = new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var settings = lines[0].Trim().Split(';');
                context.AutoEvaluation = bool.Parse(settings[0]);
                context.OutputUnitsSystem = settings[1];
                foreach (var line in lines.Skip(1))
                {
                    var p = line.Trim().Split(';');
                    RegionBase region;
                    // Each line gets a new region that Worksheet.TryGetRegionByTagName supplies
                    // for the "math" tag.
                    Worksheet.TryGetRegionByTagName(context.SessionProfile, "math", out region);
                    region.Location = new Point(int.Parse(p[0]), int.Parse(p[1]));
                    ((MathRegion)region).Terms = p[2].Split(' ').Select(t => t.Split(','))
                        .Select(t => new Term(t[0], (TermType)int.Parse(t[2]), int.Parse(t[1]))).ToArray();
                    regions.Add(region);
                }
                return true;
            }
        }

        /// <summary>
        /// Moves the pointer and types the text one character at a time. The region is read from
        /// CurrentRegion before the Enter that ends the input, while it is still the current one.
        /// </summary>
        static MathRegion Type(Worksheet ws, int x, int y, string text)
        {
            ws.Pointer.Location = new Point(x, y);
            foreach (char c in text)
                ws.Insert(c.ToString());
            var typed = ws.CurrentRegion;
            ws.Insert("\r");
            return (MathRegion)typed;
        }

        [Fact]
        public void RunEvaluatesTopDownAndAlwaysEnds()
        {
            var ws = NewSheet();
            var bad = Type(ws, Grid, Grid, "y+1=");
            var define = Type(ws, Grid, 4 * Grid, "x:2");
            var answer = Type(ws, Grid, 7 * Grid, "x+3=");

            // The run ends through OnEvaluation, so the wait does not time out, although the first
            // region throws.
            Assert.True(ws.StartEvaluationAndWait(0, int.MaxValue, true, 10000));
            // After the wait the sheet is editable again and no evaluation is running.
            Assert.Equal(WorksheetEditStatus.Editable, ws.Status);
            Assert.False(ws.IsInEvalution);
            Assert.Equal(Errors.NotDefined, bad.ErrorId);
            Assert.Contains("y", bad.ErrorText);
            // ErrorTerm 0 is the index of y, the first term of the failing region.
            Assert.Equal(0, bad.ErrorTerm);
            // x:2 holds exactly one value.
            Assert.Single(define.Values);
            Assert.Equal("x 3 + 5 # @ =", Texts(answer.Terms));

            // A run from the last region replays the definitions kept above it and leaves those
            // regions alone.
            var regions = Walk(ws.GetRegionsEnumerator());
            // Bad and answer are marked out of date, so the flags afterwards show which regions
            // the run touched. The indexes 0, 1 and 2 are bad, define and answer, in vertical
            // order.
            bad.InDate = false;
            answer.InDate = false;
            string action = null;
            var context = ws.GetEvaluationContext();
            context.OnEvaluation += a => action = a;
            // Starting at index 2 evaluates only answer. AbsoluteDefinitions supplies x = 2, so
            // answer comes back in date with no error, while bad stays out of date.
            Evaluation.ReEvaluate(regions, ws.AbsoluteDefinitions, 2, int.MaxValue, true, ws.SessionProfile, context);
            Assert.Equal("done", action);
            Assert.Equal("", bad.ErrorText);
            Assert.False(bad.InDate);
            Assert.True(answer.InDate);
            Assert.Equal("", answer.ErrorText);

            // A stop request ends the run before the next region, with "abort".
            answer.InDate = false;
            context = ws.GetEvaluationContext();
            context.OnEvaluation += a => action = a;
            // The stop is requested before the run starts, so answer is never reached and stays
            // out of date.
            context.TerminateNext = true;
            Evaluation.ReEvaluate(regions, ws.AbsoluteDefinitions, 0, int.MaxValue, true, ws.SessionProfile, context);
            Assert.Equal("abort", action);
            Assert.False(answer.InDate);

            // The store for a point on the sheet holds only the definitions above it.
            ws.Pointer.Location = new Point(0, 3 * Grid);
            Assert.Empty(ws.GetPreviouslyDefinedParams());
            ws.Pointer.Location = new Point(0, 6 * Grid);
            Assert.Equal("x", ws.GetPreviouslyDefinedParams().Single().Name.Text);
        }

        [Fact]
        public void SymbolicInputWithAnEmptySlotIsIncomplete()
        {
            var ws = NewSheet();
            ws.Pointer.Location = new Point(Grid, Grid);
            ws.Insert("b");
            ws.Insert("+");
            // The second operand of b + is left empty before '==' is typed, so evaluation reports
            // IncompleteExpression rather than a symbolic answer.
            ws.Insert("==");
            var region = (MathRegion)ws.CurrentRegion;
            ws.Insert("\r");
            Assert.True(ws.StartEvaluationAndWait(0, int.MaxValue, true, 10000));
            Assert.Equal(Errors.IncompleteExpression, region.ErrorId);
        }

        [Fact]
        public void DebuggerShowsTheEntryEndsTheRunAndTraces()
        {
            var ws = NewSheet();
            // With automatic evaluation off, typing starts no runs, so only the explicit runs
            // below reach the breakpoint.
            ws.Params.AutoEvaluation = false;
            Type(ws, Grid, Grid, "x:2");
            Type(ws, Grid, 4 * Grid, "y:x+1");
            ws.Pointer.Location = new Point(Grid, 7 * Grid);
            foreach (char c in "y*4=")
                ws.Insert(c.ToString());
            var answer = (MathRegion)ws.CurrentRegion;
            // The breakpoint is set on the answer region while it is still current, before Enter.
            ws.Insert("TOGGLEBREAKPOINT");
            ws.Insert("\r");

            // The handler sees the entry at the breakpoint and ends the run there.
            Entry shown = null;
            // Called when the run halts at the breakpoint. Asking for TerminateExecution ends the
            // run there, so the answer keeps only its empty slot '#'.
            DebugOccuredEventHandler stop = (store, entry) =>
            {
                shown = entry;
                ws.SetDebuggerMode(DebuggerMode.TerminateExecution);
            };
            ws.OnDebugStart += stop;
            Assert.True(ws.StartEvaluationAndWait(0, int.MaxValue, true, 10000));
            Assert.NotNull(shown);
            Assert.Equal("#", TermsConverter.ToString(answer.Answer.Terms));

            // A debug run traces each region it evaluates, answer included.
            ws.OnDebugStart -= stop;
            var traces = new List<string>();
            ws.OnDataTrace += (message, store) => traces.Add(message);
            // Starting at index 1 leaves x:2 out of the trace. y*4 = (2 + 1) · 4 = 12 shows that
            // the definitions above still apply.
            Assert.True(ws.StartEvaluationAndWait(1, int.MaxValue, true, 10000, 10, true));
            Assert.Equal(new[] { "y:x+1", "y*4=12@#" }, traces);
        }

        [Fact]
        public void EnumeratorFollowsAreas()
        {
            var ws = NewSheet();
            var above = Type(ws, Grid, Grid, "a:1");
            // The single custom region plug-in tagged "area". Its first menu item inserts an area,
            // which the enumerator returns as two AreaRegion entries, a top and a bottom.
            var plugin = Worksheet.CustomRegionPlugins.Select(p => p.Plugin).OfType<IPluginCustomRegion>().Single(p => p.TagName == "area");
            ws.Pointer.Location = new Point(0, 4 * Grid);
            ws.Insert(plugin.GetMenuItems(ws.SessionProfile)[0].Action);
            var areas = Walk(ws.GetRegionsEnumerator()).OfType<AreaRegion>().ToArray();
            var top = areas[0];
            var bottom = areas[1];
            top.Focused = false;
            // One grid row below the top puts b:2 inside the area, and three rows below the bottom
            // puts c:3 after it.
            var inside = Type(ws, 2 * Grid, top.Location.Y + Grid, "b:2");
            var below = Type(ws, Grid, bottom.Location.Y + 3 * Grid, "c:3");
            // The height between top and bottom, which collapsing removes from everything below
            // the area.
            int hidden = bottom.Location.Y - top.Location.Y;

            // When collapsed, the enumerator still returns every region. It marks inside and
            // bottom invisible, gives depth 1 to the top and its content, and shifts bottom and
            // below up by hidden through TopCorrection.
            top.Collapse(true);
            var e = ws.GetRegionsEnumerator();
            var order = new List<RegionBase>();
            var seen = new List<string>();
            while (e.MoveNext())
            {
                order.Add(e.Current);
                seen.Add(e.Visible + " " + e.Depth + " " + e.TopCorrection);
            }
            Assert.Equal(new RegionBase[] { above, top, inside, bottom, below }, order);
            Assert.Equal(new[] { "True 0 0", "True 1 0", "False 1 0", "False 0 " + hidden, "True 0 " + hidden }, seen);
            // FilterInvisible drops inside and bottom, while the FilterAllBefore/FilterAllAfter
            // bounds keep only indexes 2 and 3.
            Assert.Equal(new RegionBase[] { above, top, below }, Walk(new RegionsEnumerator(order) { FilterInvisible = true }));
            Assert.Equal(new RegionBase[] { inside, bottom }, Walk(new RegionsEnumerator(order) { FilterAllBefore = 2, FilterAllAfter = 3 }));

            // A selected collapsed area takes its hidden content along; an area switched off from
            // evaluation takes its content out of it.
            top.Selected = true;
            // Selecting only the collapsed top brings its hidden inside and bottom along.
            Assert.Equal(new RegionBase[] { top, inside, bottom }, Walk(new RegionsEnumerator(order) { FilterNonSelected = true }));
            top.Evaluable = false;
            // Evaluable false on the top removes the whole area, from top to bottom, leaving above
            // and below.
            Assert.Equal(new RegionBase[] { above, below }, Walk(new RegionsEnumerator(order) { FilterNonEvaluable = true }));

            // SaveState and RestoreState step back to a remembered position.
            e = new RegionsEnumerator(order);
            // The state is saved at top, the second region, and the two later moves are undone by
            // RestoreState.
            e.MoveNext(); e.MoveNext(); e.SaveState();
            e.MoveNext(); e.MoveNext();
            e.RestoreState();
            Assert.Same(top, e.Current);
            e.MoveNext();
            Assert.Same(inside, e.Current);

            // The public enumerator shows a locked area as one closed divider and hides its content.
            top.Password = "secret";
            var shown = Walk(ws.GetRegionsEnumerator());
            Assert.Equal(3, shown.Count);
            var locked = (AreaRegion)shown[1];
            Assert.True(locked.Single && locked.Collapsed);
            Assert.Same(below, shown[2]);
        }

        [Fact]
        public void FilesGoToThePluginForTheirExtension()
        {
            var sheetFiles = new SheetFiles(".tms");
            var otherFiles = new SheetFiles(".other");
            // The ".other" plug-in is registered first, so the test shows that the extension
            // decides, not the list order.
            var infos = new[] { otherFiles, sheetFiles }.Select(p => new PluginInfo(p, new AssemblyInfo("Test files", new Version(1, 0), Guid.NewGuid()), "")).ToList();
            GlobalProfile.Plugins.AddRange(infos);
            // DataFiles lists the file plug-ins once, on first use (a host registers them before);
            // the list is dropped so that it is built again with these.
            var cache = typeof(DataFiles).GetField("handleFileTypesPlugins", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            cache.SetValue(null, null);

            var ws = NewSheet();
            Type(ws, Grid, Grid, "x:2");
            Type(ws, Grid, 4 * Grid, "x+3=");
            Assert.True(ws.StartEvaluationAndWait(0, int.MaxValue, true, 10000));
            // These settings are changed after the run so that the saved first line carries values
            // that opening must restore.
            ws.Params.AutoEvaluation = true;
            ws.Params.OutputUnitsSystem = "test units";
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tms");
            try
            {
                var saveContext = new FileContext(ws.SessionProfile, file);
                bool completed = false;
                saveContext.Completed += (sheet, success) => completed = success;
                Assert.True(DataFiles.SaveFileType(File.Create(file), ws, saveContext));
                // The synchronous save finishes: history saved, file name taken, completion told.
                Assert.True(completed);
                Assert.True(ws.History.IsSaved);
                Assert.Equal(file, ws.Params.FileName);
                Assert.Equal(1, sheetFiles.Saved);

                var opened = NewSheet();
                // Opening reads through the ".tms" plug-in and rebuilds the two math regions with
                // their answer terms.
                Assert.True(DataFiles.OpenFileType(opened, new FileContext(opened.SessionProfile, file)));
                Assert.Equal(1, sheetFiles.Opened);
                Assert.Equal(0, otherFiles.Opened + otherFiles.Saved);
                var regions = Walk(opened.GetRegionsEnumerator()).Cast<MathRegion>().ToArray();
                Assert.Equal(new[] { "x 2 :", "x 3 + 5 # @ =" }, regions.Select(r => Texts(r.Terms)));
                // The second region's saved Y comes back as four grid rows.
                Assert.Equal(4 * Grid, regions[1].Location.Y);
                Assert.Equal("test units", opened.Params.OutputUnitsSystem);
                // Opening may start an evaluation, so this waits up to 500 × 10 ms = 5 s for it to
                // end.
                for (int i = 0; i < 500 && opened.IsInEvalution; i++)
                    System.Threading.Thread.Sleep(10);
                Assert.False(opened.IsInEvalution);
                // A freshly opened sheet is unchanged, and undo does not empty it.
                Assert.True(opened.History.IsSaved);
                // UNDO on the freshly opened sheet leaves both regions in place.
                opened.Insert("UNDO");
                Assert.Equal(2, Walk(opened.GetRegionsEnumerator()).Count);

                // Worksheet.Test opens the file, evaluates it again and finds the same answers.
                string log;
                Assert.True(Worksheet.Test(NewSheet(), file, 10000, out log), log);

                // No plug-in saves this extension: failure, reported through completion.
                var unknown = new FileContext(ws.SessionProfile, file + ".none");
                // completed starts as true, so only a handler reporting false can make the next
                // assertion pass.
                completed = true;
                unknown.Completed += (sheet, success) => completed = success;
                Assert.False(DataFiles.SaveFileType(new MemoryStream(), ws, unknown));
                Assert.False(completed);
                // Nor opens it, nor a damaged file: the sheet still evaluates what is typed next.
                File.WriteAllText(file + ".none", "x");
                // ".none" has no plug-in to open it. For the ".tms" file, its content "x" makes
                // the plug-in's bool.Parse fail.
                Assert.False(DataFiles.OpenFileType(ws, new FileContext(ws.SessionProfile, file + ".none") { SuppressUI = true }));
                File.WriteAllText(file, "x");
                Assert.False(DataFiles.OpenFileType(ws, new FileContext(ws.SessionProfile, file) { SuppressUI = true }));
                // x is still 2 from the earlier typing, so x + 1 answers 3: the failed opens left
                // the sheet's definitions alone.
                var sum = Type(ws, Grid, 8 * Grid, "x+1=");
                for (int i = 0; i < 500 && ws.IsInEvalution; i++)
                    System.Threading.Thread.Sleep(10);
                Assert.Equal("3", Texts(sum.Answer.Terms));
            }
            finally
            {
                File.Delete(file);
                File.Delete(file + ".none");
                // Using infos.Contains as the predicate removes exactly the two test entries.
                // Clearing the cache afterwards stops them from staying listed for later tests.
                GlobalProfile.Plugins.RemoveAll(infos.Contains);
                cache.SetValue(null, null);
            }
        }
    }
}
