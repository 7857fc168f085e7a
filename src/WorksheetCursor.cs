/*
 * Grid-cell cursor of a worksheet control. Setting Location clamps it to non-negative values,
 * takes the current page offset, scrolls the control so the cell stays in view when no region is
 * current, and repaints both the old and the new cell. Invalidate repaints the cell plus a
 * one-pixel border.
 */
using System.Drawing;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Класс курсора.
    /// </summary>
    public class WorksheetCursor
    {
        internal Point Center
        {
            // Middle pixel of the cell; with a grid size of 10 it is Location plus 4 on each axis.
            get { return new Point(Location.X + (GlobalProfile.CanvasGridSize - 1) / 2, Location.Y + (GlobalProfile.CanvasGridSize - 1) / 2); }
        }

        /// <summary>
        /// Местоположение курсора.
        /// </summary>
        public Point Location
        {
            get { return mousePlace; }
            // The old cell is repainted first, using the previous Location and FullOffset.
            set { Invalidate(); mousePlace = value;

            if (mousePlace.X < 0)
                mousePlace.X = 0;
            if (mousePlace.Y < 0)
                mousePlace.Y = 0;

            // FullOffset changes only here, on each assignment of Location.
            FullOffset = worksheet.CurrentContext.Offset;

            if (!worksheet.HasCurrentRegion)
            {
                if (worksheet.Width > GlobalProfile.CanvasGridSize && worksheet.Height > GlobalProfile.CanvasGridSize)
                    if (worksheet.Created)
                    {
                        Point ptA;

                        // ptA is the cell in scrolled coordinates; the visible right edge is the
                        // unscaled control width minus the vertical scrollbar plus the horizontal
                        // scroll value.
                        ptA = new Point(mousePlace.X + FullOffset.X, mousePlace.Y + FullOffset.Y);

                        // Example with grid 10, visible width 500 and scroll 0: a cell at 495 ends
                        // at 505, so the scroll grows by 495 + 20 - 500 = 15, leaving one cell of
                        // margin.
                        if (ptA.X + GlobalProfile.CanvasGridSize > (worksheet.AcceptScaleFactorReverse(worksheet.Width) - worksheet.vScrollBar.Width) + worksheet.hScrollBar.Value)
                            worksheet.hScrollBar.Value += (ptA.X + 2 * GlobalProfile.CanvasGridSize - ((worksheet.AcceptScaleFactorReverse(worksheet.Width) - worksheet.vScrollBar.Width) + worksheet.hScrollBar.Value));

                        if (ptA.Y + GlobalProfile.CanvasGridSize > (worksheet.AcceptScaleFactorReverse(worksheet.Height) - worksheet.hScrollBar.Height) + worksheet.vScrollBar.Value)
                            worksheet.vScrollBar.Value += (ptA.Y + 2 * GlobalProfile.CanvasGridSize - ((worksheet.AcceptScaleFactorReverse(worksheet.Height) - worksheet.hScrollBar.Height) + worksheet.vScrollBar.Value));

                        // A cell left of or above the view scrolls so its edge meets the view's
                        // edge.
                        if (ptA.X < worksheet.hScrollBar.Value)
                            worksheet.hScrollBar.Value += ptA.X - worksheet.hScrollBar.Value;

                        if(ptA.Y < worksheet.vScrollBar.Value)
                            worksheet.vScrollBar.Value += ptA.Y - worksheet.vScrollBar.Value;
                    }
            }

            Invalidate(); }
        }

        internal Point FullOffset;

        private WorksheetControl worksheet;
        
        /// <summary>
        /// Writing this field directly skips clamping, scrolling and repainting.
        /// </summary>
        protected Point mousePlace;

        /// <summary>
        /// Создает экземпляр курсора. Устанавливает первоначальное положение курсора в левом верхнем углу.
        /// </summary>
        /// <param name="worksheet">Объект, к которому привязан данный курсор.</param>
        public WorksheetCursor(WorksheetControl worksheet)
        {
            // worksheet must be set before Location, whose setter reads it.
            this.worksheet = worksheet;
            Location = Point.Empty;
        }

        /// <summary>
        /// Скрыть курсор
        /// </summary>
        public void Hide(bool handleSelection = true)
        {
            // With Ctrl held or handleSelection false the region selection is kept; either way the
            // cell is repainted.
            if (handleSelection && !GlobalProfile.IsCtrlKeyPressed)
            {
                if (worksheet.IsRegionsSelected())
                    worksheet.SelectRegions(SelectionType.None);
            }

            Invalidate();
        }
        /// <summary>
        /// Перерисовывает область, занимаемую курсором.
        /// </summary>
        public void Invalidate()
        {
            // Converts sheet coordinates to control coordinates by subtracting the scroll offsets
            // and adding FullOffset, then widens the area by one pixel on each side.
            worksheet.Invalidate(Location.X - worksheet.HorizontalOffset + FullOffset.X - 1, Location.Y - worksheet.VerticalOffset + FullOffset.Y - 1
                , GlobalProfile.CanvasGridSize + 2, GlobalProfile.CanvasGridSize + 2, true);
        }
    }
}
