using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class PageModel
    {
        public PageModel(PageModel source) { throw null; }
        public PageModelViewMode Mode { get; set; }
        public Size CanvasSize { get { throw null; } }
        public Size Size { get { throw null; } }
        public PageMargins Margins { get { throw null; } }
        public bool PrintGrid { get { throw null; } }
        public bool PrintAreas { get { throw null; } }
        public bool SimpleEqualsOnly { get { throw null; } }
    }
    // CanvasModel (WorksheetControl) vs DrawingCanvas/DrawingList/DrawingPages (renderer) - see gaps.md
    public enum PageModelViewMode { CanvasModel, DrawingCanvas, DrawingList, DrawingPages }
    public class PageMargins
    {
        public int Left { get { throw null; } }
        public int Top { get { throw null; } }
        public int Right { get { throw null; } }
        public int Bottom { get { throw null; } }
    }
    public class PagesOptions
    {
        public PagesOptions() { throw null; }
        public void DrawBackground(int pageIndex, Graphics graphics, Rectangle bounds) { throw null; }
    }
}
