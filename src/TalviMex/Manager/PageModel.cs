using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    /// <summary>The page layout: the writable area of a page, its margins and the view mode.</summary>
    public class PageModel
    {
        /// <summary>An A4 page at 96 pixels per inch: 600 by 920 writable with 100 pixel margins.</summary>
        public PageModel()
        {
            this.Mode = PageModelViewMode.DrawingCanvas;
            this.Size = new Size(600, 920);
            this.Margins = new PageMargins(100, 100, 100, 100);
            this.PrintAreas = true;
        }

        public PageModel(PageModel source)
        {
            this.Mode = source.Mode;
            this.Size = source.Size;
            this.Margins = source.Margins;
            this.PrintGrid = source.PrintGrid;
            this.PrintAreas = source.PrintAreas;
            this.SimpleEqualsOnly = source.SimpleEqualsOnly;
        }

        public PageModelViewMode Mode { get; set; }
        /// <summary>The writable area of a page, in which regions are laid out.</summary>
        public Size CanvasSize { get { return this.Size; } }
        public Size Size { get; private set; }
        public PageMargins Margins { get; private set; }
        public bool PrintGrid { get; private set; }
        public bool PrintAreas { get; private set; }
        public bool SimpleEqualsOnly { get; private set; }
    }

    /// <summary>
    /// DrawingCanvas: one endless sheet; DrawingList: regions one under another; DrawingPages:
    /// separate pages. WorksheetControl names the page mode CanvasModel.
    /// </summary>
    public enum PageModelViewMode { DrawingCanvas, DrawingList, DrawingPages, CanvasModel = DrawingPages }

    public class PageMargins
    {
        public PageMargins(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
    }

    public class PagesOptions
    {
        /// <summary>Pages have no background picture or colour here, so nothing is drawn over the white page.</summary>
        public void DrawBackground(int pageIndex, Graphics graphics, Rectangle bounds)
        {
        }
    }
}
