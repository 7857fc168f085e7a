/*
 * Drives a worksheet in two ways: through the example program's script of click, type, key, drag,
 * menu and list commands, whose printed region lists the asserts search, and directly through
 * Worksheet.Insert with characters and key names. The script tests cover editing a clicked region,
 * rename, undo and redo of typing and moves, and toggling evaluation from the context menu. The
 * direct tests check how typed operators bind, a breakpoint, and stopping a long run that was
 * started without waiting.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using TalviMex.Math;
using Xunit;

namespace TalviMex.Control.Tests
{
    public class EditingUndoAndRunControlTests
    {
        static string Run(params string[] script)
        {
            var output = new StringWriter();
            TalviMex.Example.Program.Run(new StringReader(string.Join("\n", script)), output);
            // Carriage returns are dropped so the "\n" endings in the expected strings match on
            // any platform.
            string text = output.ToString().Replace("\r", "");
            // Any output line that starts with "line", a number and a colon fails the test,
            // whatever command produced it.
            Assert.DoesNotMatch(@"(?m)^line \d+:", text);
            return text;
        }

        [Fact]
        public void ClickedRegionIsEditedAndLeftAndCommandsAreNotTyped()
        {
            string text = Run("click 20 20", "type x:2", "key Enter", "click 20 100", "type x+3=", "key Enter",
                // A click at the end of x:2 edits it; Enter leaves it and the sheet evaluates again.
                "click 70 35", "type 0", "key Enter",
                // Rename (F8) changes every x together and ends with Esc.
                "click 20 180", "type x+x*3", "key Home", "key Right", "key F8", "key Back", "type yy", "key Escape", "type 2",
                // Ctrl+Space and Ctrl+Q are commands, not text, also on an empty spot.
                "key Ctrl+Space", "key Ctrl+Q", "key Enter", "click 20 260", "key Ctrl+Space",
                // Typing and Enter after inserting an area.
                "click 20 340", "menu area_insert", "type a", "key Enter", "list");
            Assert.Contains("x:20\n", text);
            Assert.Contains("x+3=23@# | answer 23\n", text);
            Assert.Contains("| yy2+yy*3\n", text);
            Assert.DoesNotContain("AUTOCOMPLETION", text);
            Assert.DoesNotContain("INSERTSECTION", text);
        }

        [Fact]
        public void RenameInTheRequestedUnitsChangesOnlyThem()
        {
            // Units requested after "=", then renamed there (F8); the input keeps its units.
            string text = Run("click 20 20", "type 1'km+200'm=", "key Right 3", "type 'km",
                "key F8", "key Back", "key Back", "type m", "key Escape", "key Enter", "list");
            Assert.Contains("| 1*'km+200*'m=1200@'m | answer 1200\n", text);
        }

        [Fact]
        public void ContextMenuTogglesEvaluationAtOnceAndUndoably()
        {
            string text = Run("click 20 20", "type x:2", "key Enter", "click 20 100", "type x+3=", "key Enter",
                "click 30 25", "menu evaluable_evaluation", "list", "key Ctrl+Z", "key Enter", "list");
            // Splitting on the count word of each list gives the text before the first list in
            // piece 0, the list after the toggle in piece 1 and the list after undo in piece 2.
            string[] lists = text.Split(new[] { "region(s)" }, System.StringSplitOptions.None);
            Assert.Contains("x:2 | not evaluable", lists[1]);
            Assert.Contains("error Not defined: x", lists[1]);
            Assert.DoesNotContain("not evaluable", lists[2]);
            Assert.Contains("x+3=5@# | answer 5", lists[2]);
        }

        [Fact]
        public void TypedKeysAreUndoneOneByOne()
        {
            // Each typed key is its own undo step: "12+3" loses "3" and "+" to give "12", a third
            // undo gives "1", and three redos bring back "12+3".
            string text = Run("click 20 20", "type 12+3", "key Ctrl+Z", "key Ctrl+Z", "list", "key Ctrl+Z", "list",
                "key Ctrl+Y", "key Ctrl+Y", "key Ctrl+Y", "list");
            Assert.Contains("| 12\n", text);
            Assert.Contains("| 1\n", text);
            Assert.Contains("| 12+3\n", text);
        }

        [Fact]
        public void MoveRightAfterCreationIsUndoneOnItsOwn()
        {
            // The drag moves the region by 180 and 200; the first undo puts it back at 20,20, and
            // the second removes the region, leaving 0 regions.
            string text = Run("click 20 20", "type a", "key Enter", "drag 21 30 201 230", "key Ctrl+Z", "list", "key Ctrl+Z", "list");
            Assert.Contains("0: math at 20,20 | a\n", text);
            Assert.Contains("0 region(s)", text);
        }

        [Fact]
        public void UndoneMoveUpEvaluatesAgain()
        {
            // Dragging x:2 from y 30 to 150 puts it below x+3= at y 80, so x is not defined there;
            // undo restores the order and the answer 5.
            string text = Run("click 20 20", "type x:2", "key Enter", "click 20 80", "type x+3=", "key Enter",
                "drag 21 30 21 150", "list", "key Ctrl+Z", "list");
            string[] lists = text.Split(new[] { "region(s)" }, System.StringSplitOptions.None);
            Assert.Contains("error Not defined: x", lists[1]);
            Assert.Contains("1: math at 20,80 | x+3=5@# | answer 5\n", lists[2]);
        }

        [Fact]
        public void EditsAfterUndoingASavedStepAreUnsaved()
        {
            var ws = Sheet("12");
            ws.History.MarkAsSaved();
            ws.Insert("UNDO");
            ws.Insert("3");
            Assert.False(ws.History.IsSaved);
        }

        static Worksheet Sheet(params string[] keys)
        {
            var ws = Helpers.NewSheet();
            ws.Pointer.Location = new System.Drawing.Point(20, 20);
            // Because && binds tighter than ||, a key longer than one character that starts with a
            // capital, such as RIGHT or UNDO, or a lone "\r", is sent whole; "x:2" or "100000000"
            // is typed one character at a time.
            foreach (string k in keys)
                if (k.Length > 1 && char.IsUpper(k[0]) || k == "\r")
                    ws.Insert(k);
                else
                    foreach (char c in k)
                        ws.Insert(c.ToString());
            return ws;
        }

        /// <summary>
        /// Returns after ms milliseconds even if the run goes on, without failing; the caller's
        /// asserts decide.
        /// </summary>
        static void Wait(Worksheet ws, int ms)
        {
            var watch = Stopwatch.StartNew();
            while (ws.IsInEvalution && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(10);
        }

        [Fact]
        public void TypedOperatorTakesTheOperandThatBindsTighter()
        {
            var ws = Sheet("2*3+4", "\r", "RIGHT", "-2^2*3-1");
            var e = ws.GetRegionsEnumerator();
            e.MoveNext();
            // The terms are compared in postfix order, so "2*3+4" must give "2 3 * 4 +".
            Assert.Equal("2 3 * 4 +", Helpers.Texts(((MathRegion)e.Current).Terms));
            e.MoveNext();
            Assert.Equal("2 2 ^ 3 * - 1 -", Helpers.Texts(((MathRegion)e.Current).Terms));
        }

        [Fact]
        public void BreakpointSetBeforeTheRunStopsIt()
        {
            var ws = Sheet("x:2", "\r");
            ws.Pointer.Location = new System.Drawing.Point(20, 100);
            foreach (char c in "x+1=")
                ws.Insert(c.ToString());
            ws.Insert("TOGGLEBREAKPOINT");
            Wait(ws, 5000);
            var defined = new System.Collections.Generic.List<int>();
            ws.OnDebugStart += (store, entry) =>
            {
                // Records how many shared entries the store holds at each break, then asks to stop
                // only at the next breakpoint.
                defined.Add(store.Shared.Count);
                ws.SetDebuggerMode(DebuggerMode.BreakOnNextBreakpoint);
            };
            ws.StartEvaluation(0, int.MaxValue, true, true);
            Wait(ws, 5000);
            // The first step, then the region with the breakpoint, after x was defined.
            Assert.Equal(new[] { 0, 1 }, defined);
        }

        [Fact]
        public void LongRunIsAborted()
        {
            var ws = LongRun();
            // While the region computes, a stop request and a thread abort.
            Thread.Sleep(300);
            var watch = Stopwatch.StartNew();
            while (ws.IsInEvalution && watch.ElapsedMilliseconds < 5000)
            {
                // Stop is asked for again every 50 ms until the run ends or 5 seconds pass.
                ws.TryAbortEvaluation();
                Thread.Sleep(50);
            }
            Assert.False(ws.IsInEvalution);
            Assert.Equal(WorksheetEditStatus.Editable, ws.Status);
        }

        [Fact]
        public void OneStopRightAfterTheStartEndsTheRun()
        {
            // The run breaks before the sum and goes on only once the stop has been asked for.
            var asked = new ManualResetEventSlim();
            // The handler blocks the run at its first break for up to 5 seconds, so the stop below
            // is asked for while the run is still waiting there.
            var ws = LongRun((store, entry) => asked.Wait(5000));
            Assert.True(ws.TryAbortEvaluation());
            asked.Set();
            Wait(ws, 3000);
            // The state is taken before the cleanup loop, which keeps stopping the run so it does
            // not outlive the test, yet cannot hide a failure.
            bool running = ws.IsInEvalution;
            while (ws.IsInEvalution)
            {
                ws.TryAbortEvaluation();
                Thread.Sleep(50);
            }
            Assert.False(running);
        }

        // A sum that computes for seconds, started without waiting; with a debug handler, the
        // run breaks before it.
        static Worksheet LongRun(DebugOccuredEventHandler onBreak = null)
        {
            // The keys build the long sum with 100000000 as its last entry; AutoEvaluation is set
            // off before "=" is typed, and the run is then started explicitly below.
            var ws = Sheet("sum(k^2", "RIGHT", "RIGHT", "k", "RIGHT", "1", "RIGHT", "100000000", "RIGHT", "RIGHT");
            ws.Params.AutoEvaluation = false;
            ws.Insert("=");
            if (onBreak != null)
                ws.OnDebugStart += onBreak;
            // The last argument is true only when a debug handler was given.
            ws.StartEvaluation(0, int.MaxValue, true, onBreak != null);
            return ws;
        }
    }
}
