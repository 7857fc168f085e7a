/*
 * Draws the pages that PagesEnumerator produces onto a worksheet canvas. Built without a worksheet
 * and Graphics, as for print and export, it paints nothing and only supplies the starting offset.
 * The enumerator drives it: its Reset calls Start, which takes the scroll offsets, paints the
 * background and returns the first page offset. MoveNext calls FinishPage once for each produced
 * page to draw the page frame, dead space, collected regions and cursor. Update runs when no page
 * is left and resizes the worksheet if the document height changed. Every draw subtracts the
 * scroll offsets xBar and yBar to turn document coordinates into canvas coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Android.Views;
using TalviMex.Manager;
using Brush = TalviMex.Manager.Brush;
using Graphics = TalviMex.Manager.Graphics;
using Pen = TalviMex.Manager.Pen;
using SolidBrush = TalviMex.Manager.SolidBrush;

namespace TalviMex.Control
{
	//***********************************************************************
	// (0) Идея рендеринга: Рисовать несколько квадратов при скролинге с доп. Offset'ом.
	//***********************************************************************
	
	class PageRendering
	{
		/// <summary>
		/// The enumerator that owns this renderer; its Current page, Offset, visibleRect, initRect
		/// and exportMode are read during drawing.
		/// </summary>
		private PagesEnumerator pages;
		
		private WorksheetControl worksheet;
		/// <summary>
		/// Null in the print and export constructor, which makes IsActive false, so Start paints
		/// nothing and FinishPage returns at once.
		/// </summary>
		private Graphics graphics;
		/// <summary>
		/// Scroll offsets read from the worksheet in Start, or 0 without a worksheet; they stay
		/// fixed for the whole enumeration.
		/// </summary>
		private int xBar;
		private int yBar;
		/// <summary>
		/// Viewport size, used as the fallback width of area regions and as the limits for hiding
		/// the error tooltip.
		/// </summary>
		private Size canvasSize;
		private int offsetX;
		/// <summary>
		/// True when there is no worksheet; set in Start and checked before calls that touch the
		/// worksheet.
		/// </summary>
		private bool compatibilityMode;
		private PagesOptions pagesOptions;

		/// <summary>
		/// Static because the static GridPainting draws with it, as it does with inactiveBackgroud.
		/// </summary>
		private static Pen pageBorder = new Pen(Color.Gray);
		
		private static Brush inactiveBackgroud = new SolidBrush(Color.FromArgb(231, 233, 240));

		
		/// <summary>
		/// Признак того, что перерисовка должна происходить
		/// </summary>
		public bool IsActive { get { return graphics != null; } }
		
		private Brush errorText = new SolidBrush(Color.Black);
		private Brush errorBg = new SolidBrush(Color.White);
		private Brush selectionBrush = new SolidBrush(Color.FromArgb(60, 0, 120, 200));
		private Brush remoteOwnerBrush = new SolidBrush(Color.FromArgb(50, Color.Green));
		private Brush foundBrush = new SolidBrush(Color.FromArgb(70, 244, 167, 33));
		private Brush whiteBrush = new SolidBrush(Color.White);
		private Brush inactive = new SolidBrush(Color.FromArgb(100, 231, 233, 240));
		/// <summary>
		/// Translucent fill laid over the dead space left at a page bottom when a region moves on
		/// to the next page.
		/// </summary>
		private Brush inactiveBottom = new SolidBrush(Color.FromArgb(25, 50, 50, 50));
		private Pen errorPen = new Pen(Color.Red);
		private Pen selectionColor = new Pen(Color.FromArgb(51, 153, 255));
		private Pen gridPen = new Pen(Color.Gray) { DashStyle = DashStyle.Solid };
		private Pen penRedCross = new Pen(Color.Red);
		private Pen penGrid = new Pen(Color.FromArgb(230, 230, 230));

		//***********************************************************************		
		// (1) Конструкторы
		//***********************************************************************
		/// <summary>
		/// Для режимов Print, Export
		/// </summary>
		internal PageRendering(PagesEnumerator pages, PagesOptions pagesOptions, Size canvasSize, int offsetX)
		{
			this.offsetX = offsetX;
			this.canvasSize = canvasSize;
			this.worksheet = null;
			this.pages = pages;
			this.graphics = null;
			this.pagesOptions = pagesOptions;
		}

		//***********************************************************************
		/// <summary>
		/// Для WorksheetControl.PaintWorksheet
		/// </summary>
		internal PageRendering(WorksheetControl worksheet, PagesEnumerator pages, Graphics graphics)
		{
			this.offsetX = worksheet.OffsetX;
			this.canvasSize = worksheet.WorksheetSize;
			this.worksheet = worksheet;
			this.pages = pages;
			this.graphics = graphics;
			this.pagesOptions = worksheet.PagesOptions;
		}

		//***********************************************************************
		// (2) В старт.
		//***********************************************************************

		public Point Start()
		{
			compatibilityMode = worksheet == null;
			xBar = compatibilityMode ? 0 : worksheet.HorizontalOffset;
			yBar = compatibilityMode ? 0 : worksheet.VerticalOffset;
			
			if (IsActive)
			{
				// visibleRect is already shifted by the scroll offsets, so subtracting them again
				// puts the fill back at the redrawn area's canvas position.
				Point pos = new Point(pages.visibleRect.Location.X - xBar, pages.visibleRect.Location.Y - yBar);
				Rectangle rect = new Rectangle(pos, pages.visibleRect.Size);
				graphics.FillRectangle(inactiveBackgroud, rect);
				
				if (!compatibilityMode)
				{
					// List and canvas views paint their sheets and grid once for the whole area
					// here; page view paints each page in FinishPage instead.
					if (worksheet.PageModel.Mode == PageModelViewMode.DrawingList)
					{
						LayoutDrawingList(graphics, pages.initRect);
					}
					else if (worksheet.PageModel.Mode == PageModelViewMode.DrawingCanvas)
					{
						LayoutDrawingCanvas(graphics, pages.initRect);
					}
				}
			}
			// Y starts at 0; MoveNext adds margins and dead space to it for each page.
			return new Point(offsetX, 0);
		}

		//***********************************************************************
		// (3) В начало while (страниц)
		//***********************************************************************

		public void FinishPage(Dictionary<RegionBase, int> handled, KeyValuePair<RegionBase, int> currentRegion, 
		                       int deadSpace, Point? mouseDown)
		{
			// handled holds the page's non-focused regions with their top corrections, and
			// currentRegion holds the focused one, if any.
			if (!IsActive) return;

			if (pages.exportMode)
			{
				if (pages.pageModel.PrintGrid)
				{
					LayoutDrawingPages(pages.pageModel.Margins, pagesOptions, true, 
					                   new Rectangle(pages.Current.Bounds.Location, pages.pageModel.CanvasSize));
				}
			}
			else if (pages.pageModel.Mode == PageModelViewMode.DrawingPages && !compatibilityMode)
			{
				// страницы и просмотр очищают всю область
				LayoutDrawingPages(pages.pageModel.Margins, pagesOptions, 
				                   worksheet.DrawGrid, pages.Current.Bounds);
			}

			//---------------------------------------------------------
			//  Рисуем мертвые области
			//---------------------------------------------------------
			if (!pages.exportMode && deadSpace > 0)
			{
				// Strip of height deadSpace at the page bottom; a page bottom of 1000 with yBar 0
				// and deadSpace 120 fills from 880 to 1000.
				Rectangle rect = new Rectangle(pages.Current.Bounds.Left - xBar, 
				                               pages.Current.Bounds.Bottom - yBar - deadSpace, 
				                               pages.Current.Bounds.Width, deadSpace);
				graphics.FillRectangle(inactiveBottom, rect);
			}
			
			//---------------------------------------------------------
			if (currentRegion.Key != null)
			{
				// The focused region is added after the others so it is painted in the same loop;
				// MoveNext never puts it into handled, so this Add meets no duplicate key.
				handled.Add(currentRegion.Key, currentRegion.Value);
			}
			
			//---------------------------------------------------------
			foreach (KeyValuePair<RegionBase, int> r in handled)
			{
				DrawRegion(pages.pageModel, r.Key, r.Value);
			}

			//---------------------------------------------------------
			if (mouseDown.HasValue)
			{
				DrawCursor(mouseDown.Value);
			}
		}
		
		//***********************************************************************
		//  (4) В Update
		//***********************************************************************
		public void Update(int hiddenHeight)
		{
			// Only a change in the total height or in the accumulated dead space triggers the
			// resize, invalidation and context reset below.
			if (pages.exportMode) return;
			
			if (compatibilityMode) return;
			
			if (worksheet.Status == WorksheetEditStatus.Opening) return;
			
			if (pages.FullHeight != worksheet.prevFullHeight || hiddenHeight != worksheet.prevHiddenHeight)
			{
				worksheet.prevFullHeight = pages.FullHeight;
				worksheet.prevHiddenHeight = hiddenHeight;
				
				worksheet.WorksheetResizer();
				worksheet.Invalidate();
				
				// The MoveNext that found no page has already advanced CurrentIndex one past the
				// last page, so one is subtracted.
				CreateCurrents(pages.CurrentIndex - 1, pages.CollapsedHeight, pages.Offset);
			}
		}
		
		//***********************************************************************
		// (5) Курсор
		//***********************************************************************

		private bool DrawCursor(Point mousePlace)
		{
			if (pages.exportMode || compatibilityMode) return false;
			
			// Only the Y is tested against the page's active part; X is pinned to the page's left
			// edge, so any horizontal position passes.
			Rectangle rect = pages.Current.ActiveBounds;
			if (!rect.Contains(new Point(pages.Current.ActiveBounds.X, mousePlace.Y + pages.Offset.Y))) return false;
			
			// The cross is one grid cell minus one pixel; with a 10px grid lineLength is 9 and
			// both strokes cross 4 pixels in.
			int lineLength = GlobalProfile.CanvasGridSize - 1;
			
			int x = mousePlace.X + pages.Offset.X - xBar;
			int y = mousePlace.Y + pages.Offset.Y - yBar;
			graphics.DrawLine(penRedCross, x, y + lineLength / 2, x + lineLength, y + lineLength / 2);
			graphics.DrawLine(penRedCross, x + lineLength / 2, y, x + lineLength / 2, y + lineLength);
			
			worksheet.Pointer.FullOffset = pages.Offset;
			
			return true;
		}
		
		//***********************************************************************
		// (6) CreateCurrents
		//***********************************************************************

		public void CreateCurrents(int pageIndex, int topCorrection, Point offset)
		{
			// Stores the page index, top correction and page offset as the worksheet's current
			// context; MoveNext calls this for the focused region and Update calls it for the last
			// page.
			if (pages.exportMode || compatibilityMode) return;
			worksheet.CurrentContext = new LocationContext(pageIndex, topCorrection, offset);
		}

		//***********************************************************************
		// (7) Рисуем Сетку
		//***********************************************************************
		internal static void GridPainting(Graphics g, Rectangle e, Pen penGrid, bool drawFirst, int xBar, int yBar)
		{
			// Lines are two grid cells apart; with a 10px cell gridStep is 20, and a 95px-high
			// area gives maxYc = (95/20+1)*20 = 100.
			int gridStep = GlobalProfile.CanvasGridSize * 2;
			// поиск координат ближайшего, покрывающего всю зону, квадрата
			int maxYc = (e.Height / gridStep + 1) * gridStep;
			int maxXc = (e.Width / gridStep + 1) * gridStep;
			int startY, startX;
			// не обязательно начинать рисовать координатную сеть с левой верхней точки
			// startX и startY служат для плавного скроллинга
			if (!drawFirst) { startY = e.Y; startX = e.X; }
			else
			{
				// Aligns the first line down to gridStep and adds one cell when the scroll is an
				// odd number of cells; e.Y 45 and yBar 30 give 40 + 10 = 50.
				startY = e.Y / gridStep * gridStep + (yBar / GlobalProfile.CanvasGridSize) % 2 * GlobalProfile.CanvasGridSize;
				startX = e.X / gridStep * gridStep + (xBar / GlobalProfile.CanvasGridSize) % 2 * GlobalProfile.CanvasGridSize;
			}
			
			// по оси игриков:
			int linePos = startY;
			maxYc += linePos;
			while (linePos <= maxYc)
			{
				// Without drawFirst the line on the area's own top edge is skipped, since
				// LayoutDrawingPages has already framed that edge.
				if (drawFirst || linePos != startY)
				{
					if (linePos >= 0 && e.Bottom >= linePos)
					{
						g.DrawLine(penGrid, e.X, linePos, e.Right, linePos);
					}
				}
				linePos += gridStep;
			}

			// по оси иксов:
			linePos = startX;
			maxXc += linePos;
			while (linePos <= maxXc)
			{
				if (drawFirst || linePos != startX)
				{
					if (linePos >= 0 && e.Right >= linePos)
					{
						g.DrawLine(penGrid, linePos, e.Y, linePos, e.Bottom);
					}
				}
				linePos += gridStep;
			}

			// When the area starts above or left of the origin, the strip before it gets the
			// inactive fill and a border along the zero edge.
			if (drawFirst)
			{
				if (e.Y < 0)
				{
					g.FillRectangle(inactiveBackgroud, e.X, 0, e.Right - e.X, e.Y);
					g.DrawLine(pageBorder, 0, 0, e.Right, 0);
				}
				if (e.X < 0)
				{
					g.FillRectangle(inactiveBackgroud, 0, e.Y, e.X, e.Bottom - e.Y);
					g.DrawLine(pageBorder, 0, 0, 0, e.Bottom);
				}
			}
		}

		//***********************************************************************
		// (7) Здесь начинается метод LayoutDrawingPages !!!
		//***********************************************************************

		private void LayoutDrawingPages(PageMargins margins, PagesOptions pagesOptions, bool drawGrid, Rectangle bounds)
		{
			// Outer rectangle is the page grown by its margins; bounds (0,70,800,1000) with
			// margins left 20, top 50, right 20, bottom 40 give (-20,20,840,1090).
			Rectangle rect = new Rectangle(bounds.X - margins.Left, bounds.Y - margins.Top, 
			                               bounds.Width + margins.Left + margins.Right, 
			                               bounds.Height + margins.Top + margins.Bottom);
			rect.Offset(-xBar, -yBar);
			graphics.FillRectangle(whiteBrush, rect);
			
			Rectangle insideBounds = bounds;
			// Inner rectangle is the page without margins, moved to canvas coordinates; the grid
			// is drawn over the page background.
			insideBounds.Offset(-xBar, -yBar);
			graphics.DrawRectangle(penGrid, insideBounds);
			
			// фон страницы
			pagesOptions.DrawBackground(pages.CurrentIndex, graphics, insideBounds);
			
			// координатная сетка
			if (drawGrid)
			{
				GridPainting(graphics, insideBounds, penGrid, false, xBar, yBar);
			}
			
			if (!pages.exportMode)
			{
				graphics.DrawRectangle(pageBorder, rect);
			}
		}

		//***********************************************************************
		// (8) Начинается еще один метод
		//***********************************************************************

		private void LayoutDrawingList(Graphics g, Rectangle e)
		{
			List<Rectangle> bottomList = new List<Rectangle>();
			List<Rectangle> rightList = new List<Rectangle>();
			
			// A second enumerator with no Graphics only yields page bounds for this area, because
			// its own renderer paints nothing.
			PagesEnumerator pagesEnumerator = new PagesEnumerator(worksheet, e, null);
			
			while (pagesEnumerator.MoveNext())
			{
				if (!pagesEnumerator.Current.IsVisible) continue;
				
				Rectangle bounds = pagesEnumerator.Current.Bounds;
				bounds.Offset(-worksheet.HorizontalOffset, -worksheet.VerticalOffset);
				
				g.FillRectangle(whiteBrush, bounds);
				
				worksheet.PagesOptions.DrawBackground(pagesEnumerator.Current.Index, g, bounds);
				
				// Pages reaching into the area collect separators: a bottom line when the page
				// bottom lies within the area's height, and a right line when the right edge lies
				// within its width.
				if (bounds.Right >= e.Left)
				{
					if (bounds.Bottom >= e.Top && bounds.Bottom <= e.Bottom)
					{
						bottomList.Add(bounds);
					}
					if (bounds.Right <= e.Right)
					{
						rightList.Add(bounds);
					}
				}
			}

			// The grid is drawn after the white pages and before the separators, so the separators
			// stay on top of it.
			if (worksheet.DrawGrid)
			{
				GridPainting(g, e, penGrid, true, worksheet.HorizontalOffset, worksheet.VerticalOffset);
			}

			// Нижние границы страниц
			foreach (Rectangle rect in bottomList)
			{
				g.DrawLine(gridPen, rect.Left, rect.Bottom - 1, rect.Right, rect.Bottom - 1);
			}
			
			// Границы справа
			foreach (Rectangle rect in rightList)
			{
				g.DrawLine(gridPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
			}
		}
		
		private void LayoutDrawingCanvas(Graphics g, Rectangle e)
		{
			g.FillRectangle(whiteBrush, e);
			
			if (worksheet.DrawGrid)
			{
				GridPainting(g, e, penGrid, true, worksheet.HorizontalOffset, worksheet.VerticalOffset);
			}
		}
		
		private void DrawRegion(PageModel pageModel, RegionBase region, int topCorrection)
		{
			Size rgSz = region.Size;
			int top = topCorrection + yBar;
			
			// Overlap tests allow 2 pixels on each side; area regions skip the horizontal test
			// because RegionPaint stretches them across the width.
			if (pages.visibleRect.Left - pages.Offset.X <= region.Right - 2 &&
			    pages.visibleRect.Right - pages.Offset.X >= region.Location.X + 2 ||
			    (region is AreaRegion))
			{
				if (pages.visibleRect.Top - pages.Offset.Y <= region.Bottom - topCorrection - 2)
				{
					if (pages.visibleRect.Bottom - pages.Offset.Y >= region.Location.Y - topCorrection + 2)
					{
						PrepareRegion(graphics, pageModel, region, topCorrection);

						// Export draws the region only, with no overlays, resize check or tooltip
						// handling.
						if (pages.exportMode) return;

						if (!string.IsNullOrEmpty(region.RemoteOwner))
						{
							// The overlay is the region inset by 2 and shrunk by 5; a region at
							// (100,200) sized 50x30 with no scroll or offset gives
							// (102,202,45,25).
							Rectangle selRect = new Rectangle(region.Location.X - xBar + 2 + pages.Offset.X, 
							                                  region.Location.Y - top + 2 + pages.Offset.Y, 
							                                  region.Size.Width - 5, region.Size.Height - 5);
							graphics.FillRectangle(remoteOwnerBrush, selRect);
						}
						else if (region.Selected)
						{
							if (worksheet.IsPrimaryView || worksheet.Focused)
							{
								Rectangle selRect = new Rectangle(region.Location.X - xBar + 2 + pages.Offset.X, 
								                                  region.Location.Y - top + 2 + pages.Offset.Y, 
								                                  region.Size.Width - 5, region.Size.Height - 5);
								graphics.FillRectangle(selectionBrush, selRect);
								graphics.DrawRectangle(selectionColor, selRect);
							}
						}
						// выделение найденной области
						if (worksheet.IsRegionFound(region))
						{
							Rectangle selRect = new Rectangle(region.Location.X - xBar + 2 + pages.Offset.X, 
							                                  region.Location.Y - top + 2 + pages.Offset.Y, 
							                                  region.Size.Width - 5, region.Size.Height - 5);
							graphics.FillRectangle(foundBrush, selRect);
						}
						// регион изменил свой размер => имеет смысл запустить пересчет скроллинга
						if (region.Size != rgSz)
						{
							// rgSz was taken before PrepareRegion, so only a size change caused by
							// painting is caught here.
							worksheet.WorksheetResizer(region);
						}
					}
				}
			}

			// скрыть всплывающую подсказку об ошибке, если видимая граница выходит за экранные пределы
			if (!pages.exportMode && worksheet.CurrentRegion == region
			    && worksheet.errorDisplayTimer != null && !worksheet.errorDisplayTimer.Enabled)
			{
				// Hides the tooltip when the region lies more than 2 pixels outside the canvas on
				// any side, using the same scroll and page offsets as the painting.
				if ((region.Bottom - top + pages.Offset.Y - 2) < 0 || 
				    (region.Right - xBar + pages.Offset.X) - 2 < 0 ||
				    (region.Location.Y - top + pages.Offset.Y) - 2 > canvasSize.Height ||
				    (region.Location.X - xBar + pages.Offset.X) + 2 > canvasSize.Width)
				{
					worksheet.HideError();
				}
			}
		}

		/// <summary>
		/// Returns whether the region was painted. On screen it just paints; for export it paints
		/// with focus switched off, works on a clone of math regions, widens area regions to the
		/// page, and skips area regions unless the model prints areas.
		/// </summary>
		private bool PrepareRegion(Graphics g, PageModel model, RegionBase region, int yCorr)
		{
			if (!pages.exportMode)
			{
				RegionPaint(g, model, region, yCorr);
				return true;
			}
			
			bool focused = region.Focused;
			if (focused) region.Focused = false;

			bool ret;
			
			if (region is MathRegion)
			{
				// The edits below go to the clone returned here rather than to the region that was
				// passed in.
				region = region.Clone();
				
				((RegionEvaluable)region).ErrorText = string.Empty;
				region.Location = region.Location;
				
				if (model.SimpleEqualsOnly)
				{
					// With SimpleEqualsOnly, terms reading ≡ or : are printed as =.
					foreach (Term t in ((RegionEvaluable)region).Terms)
					{
						if (t.Text == "≡" || t.Text == ":")
						{
							t.Text = "=";
						}
					}
				}
			}
			else if (region is AreaRegion)
			{
				region.Size = new Size(model.Size.Width, region.Size.Height);
				region.Location = new Point(0, region.Location.Y);
			}
			
			ret = false;
			if (model.PrintAreas || !(region is AreaRegion))
			{
				// PrePainter(g) before and PrePainter() after bracket the paint; ret stays false
				// for area regions when PrintAreas is off.
				region.PrePainter(g);
				RegionPaint(g, model, region, yCorr);
				region.PrePainter();
				ret = true;
			}

			// И снова КОСТЫЛЬ
			if (focused) region.Focused = true;
			
			return ret;

		}

		//***********************************************************************
		// Рисуем ОБЛАСТИ!!!
		//***********************************************************************

		private void RegionPaint(Graphics g, PageModel pageModel, RegionBase region, int yCorr)
		{
			// КОСТЫЛИ!!!
			if (region is AreaRegion)
			{
				// Page view puts areas at x 0 with the canvas width; otherwise they start at the
				// scroll X, and in list view they run to the canvas's right edge while the scroll
				// is more than two cells from it. For example, canvas 800, grid 10 and xBar 100
				// give 100 < 780 and width 700; otherwise the viewport width is used.
				if (pageModel.Mode == PageModelViewMode.DrawingPages)
				{
					region.Location = new Point(    0, region.Location.Y);
					region.Size = new Size(pageModel.CanvasSize.Width, region.Size.Height);
				}
				else
				{
					region.Location = new Point(xBar, region.Location.Y);
					if (pageModel.Mode == PageModelViewMode.DrawingList &&
					    xBar < pageModel.CanvasSize.Width - 2 * GlobalProfile.CanvasGridSize)
					{
						region.Size = new Size(pageModel.CanvasSize.Width - xBar, region.Size.Height);
					}
					else
					{
						region.Size = new Size(canvasSize.Width, region.Size.Height);
					}
				}
			}
			
			// The paint rectangle is the inner bounds moved by the page offset, minus scroll and
			// top correction, inset by 4 and shrunk by 8 on each axis.
			Rectangle r = new Rectangle(pages.Offset.X + region.InnerBounds.Left - xBar + 4, 
			                            pages.Offset.Y + region.InnerBounds.Top - yCorr - yBar + 4,
			                            region.Size.Width - 8, region.Size.Height - 8);
			PaintEventArgs e = new PaintEventArgs(g, r);
			
			try
			{
				region.OnPaint(e);

				// On screen the error tooltip follows focus: it is shown for the focused evaluable
				// region with error text in the primary view, and hidden when its caller is this
				// region.
				if (!pages.exportMode && !compatibilityMode && region is RegionEvaluable)
				{
					if (worksheet.IsPrimaryView && region.Focused &&
					    !string.IsNullOrEmpty(((RegionEvaluable)region).ErrorText))
					{
						worksheet.ShowError((RegionEvaluable)region, false);
					}
					else if (worksheet.Created)
					{
						if (worksheet.currentError.CallerRegion == region)
						{
							worksheet.HideError();
						}
					}
				}
			}
			catch (Exception)
			{
				// The first recovery clears to white and invalidates the region; if that throws
				// too, a red crossed box, plus an error message on screen, marks the region's
				// place.
				try
				{
					e.Graphics.Clear(Color.White);
					region.PrePainter();
					region.Invalidate();
				}
				catch (Exception)
				{
					e.Graphics.FillRectangle(errorBg, e.ClipRectangle);

					e.Graphics.DrawRectangle(errorPen, e.ClipRectangle);
					e.Graphics.DrawLine(errorPen, e.ClipRectangle.Left, e.ClipRectangle.Top,
					                    e.ClipRectangle.Right - 1, e.ClipRectangle.Bottom - 1);
					e.Graphics.DrawLine(errorPen, e.ClipRectangle.Left, e.ClipRectangle.Bottom,
					                    e.ClipRectangle.Right - 1, e.ClipRectangle.Top - 1);

					if (!pages.exportMode && !compatibilityMode)
					{
						e.Graphics.DrawString(GeneralException.GetErrorText(worksheet.SessionProfile, Errors.ErrorDrawingRegion),
						                      worksheet.Font, errorText, e.ClipRectangle.Left, e.ClipRectangle.Top);
					}
				}

				if (!pages.exportMode && !compatibilityMode)
				{
					worksheet.IntelliSense.Hide();
				}
			}
		}
	}
}
