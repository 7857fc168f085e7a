/*
 * Splits the worksheet's regions, taken in order, into pages of the page model's canvas height,
 * one page per MoveNext, and passes each finished page to a PageRendering for drawing. In page
 * view a region shorter than a page that would cross a page bottom moves to the next page. The gap
 * it leaves becomes dead space, and the running total of dead space shifts later regions down. The
 * same walk serves hit tests: MoveToEnd with a point stops at the first region or page reaching
 * it, and a region handler can end the walk early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Android.Views;
using TalviMex.Manager;
using Graphics = TalviMex.Manager.Graphics;

namespace TalviMex.Control
{
	/// <summary>
	/// Every constructor ends in Reset, which calls the renderer's Start, so building one on a live
	/// Graphics paints the background at once.
	/// </summary>
	public sealed class PagesEnumerator : IEnumerator<PagesEnumerator.WorksheetPage>
	{
		#region WorksheetPage
		
		/// <summary>
		/// Представляет "физическую" бумажную страницу содержимого, вписывающегося в определённые размеры.
		/// </summary>
		public class WorksheetPage
		{
			private bool IsEmpty {
				set { this.isEmpty = value; }
			}
			
			public int Index { get; private set; }
			public Rectangle Bounds { get; private set; }
			public bool IsVisible { get; private set; }
			
			private bool isEmpty;
			
			public int InactiveBottom { get; private set; }
			/// <summary>
			/// The page part above the dead space; a 1000px page with InactiveBottom 120 has 880px
			/// active.
			/// </summary>
			public Rectangle ActiveBounds { get { return new Rectangle(Bounds.Left, Bounds.Top, Bounds.Width, Bounds.Height - InactiveBottom); } }
			
			public WorksheetPage(int index, Rectangle bounds, bool isVisible, bool isEmpty, int inactiveBottom)
			{
				this.Index = index;
				this.Bounds = bounds;
				this.IsVisible = isVisible;
				this.IsEmpty = isEmpty;
				this.InactiveBottom = inactiveBottom;
			}
		}
		
		#endregion

		//***********************************************************************
		// Дéтки
		//***********************************************************************
		private PageRendering rendering;
		private RegionsEnumerator regions;
		/// <summary>
		/// Optional callback that is given each region, visible or not; returning true ends the
		/// walk with no page.
		/// </summary>
		private RegionHandler regionHandler;

		/// <summary>
		/// Document Y of the current page bottom; it starts at one canvas height and grows by one
		/// canvas height per produced page.
		/// </summary>
		private int pageBottom;
		private int pageBottomPrevious;
		private int regionIdx = 0;
		private int regionY = 0;
		private int yCorrPartial = 0; // НЕ ТРОГАТЬ! Это работает без возможности адекватного объяснения
		/// <summary>
		/// bottomFitting of the last produced page; a positive value forces the next page to be
		/// kept even if it is empty.
		/// </summary>
		private int overflow;
		/// <summary>
		/// Running sum of the page-view gaps, added to each page rectangle's Y.
		/// </summary>
		private int allMargins = 0;
		/// <summary>
		/// Y that ends a hit-test walk; null during plain enumeration.
		/// </summary>
		private int? stopY = null;
		private bool ignoreHidden;
		private bool nextExists = true;
		/// <summary>
		/// Pointer location, kept only while no region has focus; it keeps an empty page under the
		/// pointer and places the cursor cross.
		/// </summary>
		private Point? mousePlace;
		private int deadSpace = 0;
		/// <summary>
		/// Running total of dead space, added to each region's bottom so that later regions are
		/// pushed down.
		/// </summary>
		private int hiddenHeight = 0;

		//***********************************************************************
		// Поля
		//***********************************************************************
		
		internal Rectangle initRect;
		/// <summary>
		/// initRect moved by the scroll offsets; pages outside it vertically are marked invisible.
		/// </summary>
		internal Rectangle visibleRect;
		internal bool exportMode;
		internal PageModel pageModel;
		
		public WorksheetPage Current { get; private set; }
		public int CurrentIndex { get; private set; }

		public int FullHeight { get; private set; }
		
		public Point Offset {get; private set;}
		
		public int CollapsedHeight { get; private set; }

		//***********************************************************************
		// Конструкторы
		//***********************************************************************
		public PagesEnumerator(WorksheetControl worksheet) :
			this(worksheet, new Rectangle(0, 0, worksheet.Width, worksheet.Height), null, null)
		{ }
		
		//***********************************************************************
		public PagesEnumerator(WorksheetControl worksheet, RegionHandler regionHandler) :
			this(worksheet, new Rectangle(0, 0, worksheet.Width, worksheet.Height), null, regionHandler)
		{ }
		
		//***********************************************************************
		public PagesEnumerator(WorksheetControl worksheet, Rectangle rect, Graphics graphics) :
			this(worksheet, rect, graphics, null)
		{ }
		
		//***********************************************************************
		private PagesEnumerator(WorksheetControl worksheet, Rectangle rect, Graphics graphics, RegionHandler regionHandler)
		{
			this.rendering = new PageRendering(worksheet, this, graphics);
			this.regions = worksheet.GetRegionsEnumeratorInternal();
			
			this.initRect = rect;
			this.visibleRect = rect;
			this.pageModel = worksheet.PageModel;
			this.visibleRect.Offset(worksheet.HorizontalOffset, worksheet.VerticalOffset);
			this.regionHandler = regionHandler;
			if (!worksheet.HasCurrentRegion || !worksheet.CurrentRegion.Focused)
			{
				this.mousePlace = worksheet.Pointer.Location;
			}

			// Reset comes last because the renderer's Start reads visibleRect and initRect, which
			// are set above.
			Reset();
		}

		//***********************************************************************
		public PagesEnumerator(RegionsEnumerator regions, PageModel pageModel, PagesOptions pagesOptions,
		                       Size canvasSize, int offsetX)
		{
			this.rendering = new PageRendering(this, pagesOptions, canvasSize, offsetX);
			this.regions = regions;
			// With no visible area and no Graphics, pages are laid out without being drawn.
			this.visibleRect = Rectangle.Empty;
			this.pageModel = pageModel;
			this.regionHandler = null;
			this.mousePlace = null;

			Reset();
		}


		//***********************************************************************
		private bool CheckCancel(RegionsEnumerator enumerator)
		{
			// While regions remain, it advances and the caller keeps looping; past the last one it
			// records the index and the page closes.
			if (enumerator.CurrentIndex <= enumerator.LastIndex)
			{
				enumerator.MoveNext();
				return false;
			}
			else
			{
				regionIdx = enumerator.CurrentIndex;
				return true;
			}
		}

		//***********************************************************************
		private bool CheckCancelForRegion(int top, Point tempOffset)
		{
			if (stopY.HasValue)
			{
				// The top is compared with stopY, raised by the current top correction unless
				// hidden height is ignored; stopY 500 with correction 40 stops at 540. On a hit,
				// Offset becomes the page offset and Current becomes null.
				regionY = top;
				yCorrPartial = regions.TopCorrection;
				
				int sY = stopY.Value;
				if (!ignoreHidden)
				{
					sY += yCorrPartial;
				}

				if (regionY >= sY)
				{
					stopY = null;
					Offset = tempOffset;
					Current = null;
					return true;
				}
			}
			return false;
		}

		//***********************************************************************
		// ГЛАВНЫЙ
		//***********************************************************************

		public bool MoveNext()
		{
			this.CurrentIndex++;
		
			if (nextExists)
			{
				int deltaOffset = 0;
				if (!exportMode && pageModel.Mode == PageModelViewMode.DrawingPages)
				{
					// In page view the gap is the top margin plus two grid cells, plus the
					// previous bottom margin after page 0; margins 50 and 40 with a 10px grid give
					// 70, then 110.
					deltaOffset = pageModel.Margins.Top + 2 * GlobalProfile.CanvasGridSize +
						(CurrentIndex > 0 ? pageModel.Margins.Bottom : 0);
				}
				allMargins += deltaOffset;
				
				int left = Offset.X;
				bool pageNonEmpty = false;
				Dictionary<RegionBase, int> handled = new Dictionary<RegionBase, int>();
				KeyValuePair<RegionBase, int> currentRegion = new KeyValuePair<RegionBase, int>();
				Point tempOffset = new Point(left, Offset.Y + deltaOffset + deadSpace);
				int regionBottom = 0, inactiveBottom = 0, bottomFitting = 0;
				bool isNextRegionBig = false;

				while (true)
				{
					if (regions.Current == null)
					{
						if (CheckCancel(regions))
						{
							break;
						}
						else continue;
					}

					CollapsedHeight = regions.TopCorrection;
					if (regions.Visible)
					{
						if (regions.Current.Focused)
						{
							rendering.CreateCurrents(this.CurrentIndex, regions.TopCorrection, tempOffset);
						}
						
						pageNonEmpty = true;
						// Region bottom in page terms: the top correction is removed and the dead
						// space so far is added; bottomFitting > 0 means the region crosses the
						// page bottom.
						regionBottom = regions.Current.Bottom - regions.TopCorrection + hiddenHeight;
						bottomFitting = regionBottom - pageBottom;
						isNextRegionBig = regions.Current.Size.Height >= pageModel.CanvasSize.Height;
						// регион не влезает в текущую страницу ...
						if (bottomFitting > 0)
						{
							int topPastPageBottom = regions.Current.Location.Y - regions.TopCorrection - pageBottom;
							
							// ... но можно перетащить часть спилловером на следующую
							if (!isNextRegionBig && pageModel.Mode == PageModelViewMode.DrawingPages)
							{
								// первая точка спилловера попадает на границу вторичной страницы
								// (страницы в абсолютных координатах, вне рендеринга)
								if (topPastPageBottom + hiddenHeight >= 0)
								{
									// The region starts at or below the page bottom, so it is left
									// for the next page.
									break;
								}
								
								// границу текущей страницы можно отодвинуть для рисования
								inactiveBottom = -(topPastPageBottom + hiddenHeight);
								// A page bottom of 1000 and a region top of 900 leave 100 of dead
								// space, and the region moves to the next page.
								break;
							}
							// Large regions, and any region outside page view, stay here and
							// overflow unless they start past the bottom.
							if (topPastPageBottom > 0)
							{
								break;
							}
						}
						
						if (CheckCancelForRegion(regions.Current.Location.Y, tempOffset)) return false;

						if (rendering.IsActive)
						{
							if (regions.Current.Focused)
							{
								// The focused region is kept apart so FinishPage adds it after the
								// others.
								currentRegion = new KeyValuePair<RegionBase, int>(regions.Current, regions.TopCorrection);
							}
							else
							{
								handled.Add(regions.Current, regions.TopCorrection);
							}
						}
					}
					
					// Позволяет перехватить потоки
					if (regionHandler != null && regions.Current != null &&
					    regionHandler(regions, this.CurrentIndex, tempOffset))
					{
						Current = null;
						return false;
					}
					
					// видимых регионов в текущем месте рендеринга пока не нашли...
					if (!regions.Visible)
					{
						if (CheckCancel(regions))
						{
							break;
						}
						else continue;
					}

					if (exportMode && pageModel.Mode != PageModelViewMode.DrawingPages && bottomFitting > 0)
					{
						// In export outside page view, the walk position is saved when a region
						// crosses the bottom and restored after the loop.
						regions.SaveState();
					}

					// вертикальные области печатаются на следующей странице
					AreaRegion regionArea = regions.Current as AreaRegion;
					if (regionArea != null && regionArea.Single)
					{
						// A single area region closes the page at its own bottom.
						this.pageBottom = regionBottom;
						this.regionIdx = regions.CurrentIndex + 1;
						regions.MoveNext();
						break;
					}
					
					this.regionIdx = regions.CurrentIndex + 1;
					regions.MoveNext();
				}
				regions.RestoreState();

				// A page is empty when every region is used up and none placed on it was visible.
				bool isEmpty = regions.CurrentIndex > regions.LastIndex && regionIdx >= regions.LastIndex && !pageNonEmpty;
				if (isEmpty && !exportMode && mousePlace.HasValue)
				{
					// An empty page is still produced when the pointer is at or below its top,
					// which is pageBottom minus one canvas height minus the dead space.
					if (mousePlace.Value.Y >= pageBottom - pageModel.CanvasSize.Height - hiddenHeight)
					{
						isEmpty = false;
					}
				}
				if (overflow > 0)
				{
					isEmpty = false;
					overflow = 0;
				}
				if (!isEmpty)
				{
					// ------
					this.Offset = tempOffset;
					// The page top is the previous bottom plus all gaps so far; page 1 with
					// bottoms 1000 and 2000 and gaps 70+110 gets Y 1180 and height 1000.
					Rectangle rect = new Rectangle(left, this.pageBottomPrevious + this.allMargins, 
					                               this.pageModel.CanvasSize.Width, this.pageBottom - this.pageBottomPrevious);
					// ------
					if (CheckCancelForRegion(rect.Bottom - this.Offset.Y - inactiveBottom - 1, this.Offset))
					{
						return false;
					}
					// ------
					bool isVisible = rect.Bottom >= this.visibleRect.Top && !(rect.Top > this.visibleRect.Bottom);
					this.Current = new WorksheetPage(this.CurrentIndex, rect, isVisible, isEmpty, inactiveBottom);

					this.FullHeight = this.Current.Bounds.Bottom;
					this.pageBottomPrevious = this.pageBottom;
					this.pageBottom = this.pageBottom + this.pageModel.CanvasSize.Height;

					if (visibleRect == Rectangle.Empty || pageBottom >= 2 * this.pageModel.CanvasSize.Height)
					{
						this.nextExists = true;
					}
					// This page's dead space moves the next page's offset and, through
					// hiddenHeight, every later region.
					deadSpace = inactiveBottom;
					if (deadSpace > 0)
					{
						hiddenHeight += deadSpace;
					}
					
					this.rendering.FinishPage(handled, currentRegion, deadSpace,
					                          this.mousePlace);
					this.overflow = bottomFitting;

					return true;
				}
			}

			// No page is left, so the renderer can resize the worksheet if the total height
			// changed.
			rendering.Update(hiddenHeight);
			
			Current = null;
			return false;
		}
		
		//***********************************************************************
		public void MoveToEnd()
		{
			while (MoveNext()) ;
		}

		//***********************************************************************
		public LocationContext MoveToEnd(Point pnt, bool ignoreHiddenHeight)
		{
			this.stopY = pnt.Y;
			this.ignoreHidden = ignoreHiddenHeight;
			
			MoveToEnd();
			
			int Y = pnt.Y;
			if (!ignoreHiddenHeight)
			{
				Y += yCorrPartial;
			}
			// If the walk ended before reaching the point, the final top correction is used.
			if (this.regionY < Y)
			{
				this.yCorrPartial = this.regions.TopCorrection;
			}
			
			// On a hit CurrentIndex is the page of the point; a full run with no hit ends one past
			// the last page, which is then the point's page.
			return new LocationContext(this.CurrentIndex, this.yCorrPartial, this.Offset);
		}

		//***********************************************************************
		public LocationContext GetCurrentContext()
		{
			return new LocationContext(this.CurrentIndex, this.regions.TopCorrection, this.Offset);
		}

		//***********************************************************************
		private void Reset()
		{
			this.regions.GetEnumerator().Reset();
			// Invisible regions are filtered out only when there is no handler to receive them.
			this.regions.FilterInvisible = this.regionHandler == null;
			this.regions.MoveNext();
			// Set to -1 so the first MoveNext yields page 0.
			this.CurrentIndex = -1;
			this.Current = null;
			this.pageBottom = this.pageModel.CanvasSize.Height;
			this.pageBottomPrevious = 0;
			this.regionIdx = 0;
			this.nextExists = true;
			this.deadSpace = 0;
			this.stopY = null;
			this.regionY = 0;
			this.yCorrPartial = 0;
			this.hiddenHeight = 0;
			this.allMargins = 0;
			
			this.Offset = rendering.Start();
		}

		//***********************************************************************
		WorksheetPage IEnumerator<WorksheetPage>.Current { get { return Current; } }
		object IEnumerator.Current { get { return Current; } }
		bool IEnumerator.MoveNext() { return MoveNext(); }
		void IEnumerator.Reset() { this.Reset(); }
		void IDisposable.Dispose() { }
	}
}
