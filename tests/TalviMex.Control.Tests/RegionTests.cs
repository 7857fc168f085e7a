/*
 * Tests the worksheet's list of regions: page order, undo and redo, copy and paste between sheets,
 * collapsing areas, the XML form of an area, dragging by touch, and the error pop-up. Most regions
 * are MissingRegion placeholders placed at multiples of the canvas grid. Positions and membership
 * are read back through the enumerator with invisible regions filtered out. Commands go to the
 * sheet as strings through Insert, and most tests check the history by undoing and redoing each
 * change.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Linq;
using TalviMex.Manager;
using Xunit;
using static TalviMex.Control.Tests.Helpers;

namespace TalviMex.Control.Tests
{
    public class RegionTests
    {
        /// <summary>
        /// Locations are written in grid steps so that moves by one step and snapped positions give
        /// exact points.
        /// </summary>
        static readonly int Grid = GlobalProfile.CanvasGridSize;

        static RegionBase Region(Worksheet ws, int x, int y)
        {
            // A placeholder region with no content of its own, enough to test placement, history
            // and errors.
            return new MissingRegion(ws.SessionProfile) { Location = new Point(x, y) };
        }

        static List<RegionBase> Visible(Worksheet ws)
        {
            var e = ws.GetRegionsEnumerator();
            // Regions hidden by a collapsed area are left out, which the area test relies on.
            e.FilterInvisible = true;
            return Walk(e);
        }

        static Point[] Locations(Worksheet ws)
        {
            return Visible(ws).Select(r => r.Location).ToArray();
        }

        [Fact]
        public void RegionsAreKeptInPageOrder()
        {
            var ws = NewSheet();
            var low = Region(ws, 0, 6 * Grid);
            var right = Region(ws, 10 * Grid, 2 * Grid);
            var left = Region(ws, 2 * Grid, 2 * Grid);
            ws.CreateRegions(new[] { low, right, left }, false, LocationCorrectionMode.PreserveOriginal);
            // The order is by row and then by column: left (2, 2) and right (10, 2) come before
            // low (0, 6), whatever order they were added in.
            Assert.Equal(new[] { left, right, low }, Visible(ws));

            // A keyboard move of a selected region re-sorts the sheet.
            low.Selected = true;
            // Each UP moves the selection one grid step, so after four steps low is at (0, 2).
            // That puts it first, left of "left" on the same row.
            ws.Insert("UP");
            ws.Insert("UP");
            ws.Insert("UP");
            ws.Insert("UP");
            Assert.Equal(new[] { low, left, right }, Visible(ws));
        }

        [Fact]
        public void AddAndMoveAreUndoneAndRedone()
        {
            var ws = NewSheet();
            var region = Region(ws, 2 * Grid, 4 * Grid);
            ws.CreateRegions(new[] { region }, false, LocationCorrectionMode.PreserveOriginal);
            // Backward means the history now has a step that can be undone.
            Assert.Equal(HistoryManager.StepType.Backward, ws.History.Status);

            ws.SelectRegions(SelectionType.All);
            ws.Insert("DOWN");
            Assert.Equal(new Point(2 * Grid, 5 * Grid), region.Location);

            ws.Insert("UNDO");
            Assert.Equal(new Point(2 * Grid, 4 * Grid), region.Location);
            // The first undo reverts the move and the second removes the region, leaving it with
            // no parent and leaving the history able only to redo.
            ws.Insert("UNDO");
            Assert.Empty(Visible(ws));
            Assert.Null(region.Parent);
            Assert.Equal(HistoryManager.StepType.Forward, ws.History.Status);

            ws.Insert("REDO");
            Assert.Equal(new[] { region }, Visible(ws));
            Assert.Same(ws, region.Parent);
            ws.Insert("REDO");
            Assert.Equal(new Point(2 * Grid, 5 * Grid), region.Location);
            Assert.Equal(HistoryManager.StepType.Backward, ws.History.Status);

            // A formatting change is one more step; undo restores the old border.
            region.Selected = true;
            // Sets the border on the selected region as one history step.
            ws.SetRegionBorder();
            Assert.True(region.Border);
            ws.Insert("UNDO");
            Assert.False(region.Border);
        }

        [Fact]
        public void SelectedRegionsArePastedAtThePointer()
        {
            var ws = NewSheet();
            ws.CreateRegions(new[] { Region(ws, 3 * Grid, 2 * Grid), Region(ws, 5 * Grid, 4 * Grid) }, false, LocationCorrectionMode.PreserveOriginal);
            ws.SelectRegions(SelectionType.All);
            ws.Insert("COPY");
            // The copied regions are held under the "MemoryStream" entry, and the clipboard's
            // parameterless Contains reports false.
            Assert.True(ws.Clipboard.Contains("MemoryStream"));
            Assert.False(ws.Clipboard.Contains());

            // Pasted into another sheet, the copies keep their layout relative to the pointer.
            var other = NewSheet();
            other.Pointer.Location = new Point(Grid, 10 * Grid);
            other.Insert("PASTE");
            // The first copy lands on the pointer at (1, 10). The second keeps its (2, 2) offset
            // from the first, so it goes from (5, 4) in the source to (3, 12).
            Assert.Equal(new[] { new Point(Grid, 10 * Grid), new Point(3 * Grid, 12 * Grid) }, Locations(other));

            // The clipboard still holds the regions, so a second paste adds new copies.
            other.Pointer.Location = new Point(Grid, 20 * Grid);
            other.Insert("PASTE");
            // Each paste makes new region objects, so four distinct regions appear, and the source
            // sheet still has its two.
            Assert.Equal(4, Visible(other).Distinct().Count());
            Assert.Equal(2, Visible(ws).Count);
        }

        [Fact]
        public void CollapsedAreaHidesItsContentUntilExpandedOrUndone()
        {
            var ws = NewSheet();
            // Exactly one registered custom region plugin must have the tag "area"; Single throws
            // otherwise.
            var plugin = Worksheet.CustomRegionPlugins.Select(p => p.Plugin).OfType<IPluginCustomRegion>().Single(p => p.TagName == "area");

            // The area plugin's insert button adds an opening and a closing divider at the pointer.
            ws.Pointer.Location = new Point(0, 4 * Grid);
            ws.Insert(plugin.GetMenuItems(ws.SessionProfile)[0].Action);
            var areas = Visible(ws).Cast<AreaRegion>().ToArray();
            Assert.Equal(2, areas.Length);
            Assert.True(areas[0].Top);
            Assert.False(areas[1].Top);

            // "inside" sits one row below the opening divider at row 4; "below" is further down
            // and stays visible when the area collapses.
            var inside = Region(ws, 2 * Grid, 5 * Grid);
            var below = Region(ws, 2 * Grid, 12 * Grid);
            ws.CreateRegions(new[] { inside, below }, false, LocationCorrectionMode.PreserveOriginal);
            Assert.Equal(4, Visible(ws).Count);

            // A click on the collapse box, inside the transaction the worksheet opens per event.
            using (ws.History.CreateTransaction())
                areas[0].OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.True(areas[0].Collapsed);
            Assert.DoesNotContain(inside, Visible(ws));
            Assert.Contains(below, Visible(ws));

            // The collapse was recorded by the transaction, so one undo expands the area and one
            // redo collapses it again.
            ws.Insert("UNDO");
            Assert.False(areas[0].Collapsed);
            Assert.Contains(inside, Visible(ws));
            ws.Insert("REDO");
            Assert.True(areas[0].Collapsed);
        }

        [Fact]
        public void AreaRoundTripsThroughItsXml()
        {
            var profile = new SessionProfile();
            // Collapsed is not set here; the read copy is still expected to come back collapsed as
            // well as Top.
            var area = new AreaRegion(profile) { Top = true, Location = new Point(0, 7 * Grid), Evaluable = false, Password = "pw" };
            var text = new StringWriter();
            using (var writer = new XmlTextWriter(text))
            {
                // What a file plugin does: one element per region, named by its tag.
                writer.WriteStartElement(Worksheet.AssemblyFileName(area));
                area.ToXml(writer, new FileParsingContext(profile));
                writer.WriteEndElement();
            }

            var reader = new XmlTextReader(new StringReader(text.ToString()));
            reader.MoveToContent();
            // The read region is new and empty until FromXml fills it from the same element.
            Assert.True(Worksheet.TryGetRegionByTagName(profile, reader.Name, out RegionBase read));
            read.FromXml(reader, new FileParsingContext(profile));

            var copy = Assert.IsType<AreaRegion>(read);
            Assert.Equal(new Point(0, 7 * Grid), copy.Location);
            Assert.True(copy.Top && copy.Collapsed);
            Assert.False(copy.Evaluable);
            Assert.Equal("pw", copy.Password);
        }

        [Fact]
        public void RegionIsDraggedByItsEdgeAndTheMoveUndone()
        {
            var ws = NewSheet();
            ws.Layout(0, 0, 600, 400);
            var region = Region(ws, 2 * Grid, 4 * Grid);
            ws.CreateRegions(new[] { region }, false, LocationCorrectionMode.PreserveOriginal);

            // A press on the region's edge picks it up; the drag needs the scroll bars.
            Touch(ws, Android.Views.MotionEventActions.Down, 2 * Grid + 1, 5 * Grid);
            Touch(ws, Android.Views.MotionEventActions.Move, 4 * Grid + 1, 7 * Grid);
            Touch(ws, Android.Views.MotionEventActions.Move, 6 * Grid + 1, 9 * Grid);
            Touch(ws, Android.Views.MotionEventActions.Up, 6 * Grid + 1, 9 * Grid);
            // The region ends where it started plus the drag: (2, 4) plus (4, 4) grid steps gives
            // (6, 8). The extra pixel does not show in the result.
            Assert.Equal(new Point(6 * Grid, 8 * Grid), region.Location);

            // The whole drag is undone as one step.
            ws.Insert("UNDO");
            Assert.Equal(new Point(2 * Grid, 4 * Grid), region.Location);
        }

        [Fact]
        public void ErrorOfTheFocusedRegionPopsUpUntilAClickElsewhere()
        {
            var ws = NewSheet();
            ws.Layout(0, 0, 600, 400);
            var region = Region(ws, 2 * Grid, 4 * Grid);
            // The region is focused before it is added, so its error is the one the pop-up shows.
            region.Focused = true;
            ws.CreateRegions(new[] { region }, false, LocationCorrectionMode.PreserveOriginal);
            // Evaluating the placeholder leaves an error on it.
            Assert.True(ws.StartEvaluationAndWait());
            Assert.NotEmpty(((RegionEvaluable)region).ErrorText);

            // Painting the focused region shows its error in the pop-up.
            ws.Draw(new Android.Graphics.Canvas(Android.Graphics.Bitmap.CreateBitmap(600, 400, Android.Graphics.Bitmap.Config.Argb8888)));
            Assert.True(ws.currentError.Visible);
            Assert.Equal(((RegionEvaluable)region).ErrorText, ws.currentError.Text);

            // A tap at grid (30, 30) is far from the region, so the pop-up is closed.
            Touch(ws, Android.Views.MotionEventActions.Down, 30 * Grid, 30 * Grid);
            Touch(ws, Android.Views.MotionEventActions.Up, 30 * Grid, 30 * Grid);
            Assert.False(ws.currentError.Visible);
        }

        static void Touch(Worksheet ws, Android.Views.MotionEventActions action, int x, int y)
        {
            // The down time and the event time are both 0 for every event these tests send.
            ws.OnTouchEvent(Android.Views.MotionEvent.Obtain(0, 0, action, x, y, Android.Views.MetaKeyStates.None));
        }
    }
}
