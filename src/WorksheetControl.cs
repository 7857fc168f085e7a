/*
 * Runs an editable worksheet surface that keeps a current region, a pointer, a rubber-band
 * selection and two scroll bars in step with mouse, wheel and keyboard input. A mouse press goes
 * through SetCurrentsForPoint and HandleMouseLocationChange, which walk the pages with a
 * PagesEnumerator callback to find the region under the point and set CurrentContext. OnMouseMove
 * then drags picked-up outlines, grows the selection band or forwards the move to the region, and
 * OnMouseUp moves or copies regions, ends the band or forwards the click. Most key presses become
 * command strings passed to Insert, after which the current region and plugin shortcuts get a
 * turn. Points pass between screen pixels and worksheet units through AcceptScaleFactor,
 * AcceptScaleFactorReverse, the scroll offsets and the context offset, and WorksheetResizer
 * recomputes the scroll maxima after layout changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;
using TalviMex.Manager;
using Brush = TalviMex.Manager.Brush;
using Pen = TalviMex.Manager.Pen;
using SolidBrush = TalviMex.Manager.SolidBrush;

namespace TalviMex.Control
{
    public partial class WorksheetControl : UserControl
    {
        private Pen pageBorder = new Pen(Color.Gray);


        #region Private Fields

        /// <summary>
        /// The horizontal bar's Value is the worksheet-space horizontal scroll offset. Several
        /// handlers return early while either bar is null, and OnResize lays the two bars out along
        /// the bottom and right edges.
        /// </summary>
        internal RichScrollBar hScrollBar;
        internal RichScrollBar vScrollBar;
        /// <summary>
        /// Popup that shows a region's error text; ShowError places it under the region and
        /// HideError hides it.
        /// </summary>
        internal ErrorControl currentError;
        /// <summary>
        /// Full size of the error popup, kept while ErrorDisplayTimerTick grows the popup from zero
        /// toward it in tenths.
        /// </summary>
        internal Size currentErrorSize;

        /// <summary>
        /// Set by CheckPluginKeyStrokes when a plugin shortcut fires from OnKeyDown. The next
        /// OnKeyPress then clears it instead of running the plugin check again, so one physical key
        /// press cannot trigger the same plugin action twice. OnMouseUp also clears it.
        /// </summary>
        private bool keyHandled;

        /// <summary>
        /// Refreshed on every focus gain from Clipboard.ContainsAny, so it reflects clipboard
        /// changes made while another control had focus.
        /// </summary>
        protected ClipboardStatus clipboardStatus;
        private LocationContext currentContext;
        private Point lastLoc = Point.Empty;

        /// <summary>
        /// Mirror of hScrollBar.Maximum, written only by DoSetXbarUpdate.
        /// WorksheetResizer(RegionBase) compares against it so that it only ever grows the range.
        /// </summary>
        protected int xBarMax;
        protected int yBarMax;
        /// <summary>
        /// Scroll bar lengths in pixels, recorded by OnResize. WorksheetResizer adds them,
        /// converted to worksheet units, as extra room so the user can scroll past the last region.
        /// </summary>
        protected int xBarWidth;
        protected int yBarHeight;
        /// <summary>
        /// Offsets seen on the previous scroll change. ScrollBarsValueChanged compares against them
        /// so it only repaints and notifies when an offset really moved.
        /// </summary>
        protected int xBar;
        protected int yBar;
        /// <summary>
        /// Grid step taken from GlobalProfile.CanvasGridSize. It is the scroll SmallChange, the
        /// auto-scroll edge margin and the step of the hidden click sequence.
        /// </summary>
        protected int gridSize;
        /// <summary>
        /// Animation step of the error popup: 1 to 10 means 10% to 100% of currentErrorSize, and 11
        /// stops the timer.
        /// </summary>
        private int errorTimerInc;
        /// <summary>
        /// Changed only on the Pocket platform: it moves from 0 to 1 on key value 119, and to 2
        /// when Enter is typed while it is above 0.
        /// </summary>
        private int selStatus;
        /// <summary>
        /// Zoom factor between worksheet units and screen pixels; 1 means the two are equal.
        /// </summary>
        private float scaleFactor = 1;

        /// <summary>
        /// True from a left press until the matching release. OnMouseDown sends a release first if
        /// it is still set, so one gesture never overlaps another.
        /// </summary>
        protected bool isMouseDown;
        /// <summary>
        /// True while region outlines are being dragged. OnMouseMove then moves selectedBounds, and
        /// OnMouseUp commits the move or copy.
        /// </summary>
        protected bool isPickedUp;
        /// <summary>
        /// True while a rubber-band selection is drawn between Pointer.Center and mouseCurrent.
        /// </summary>
        protected bool isRectangleSelecting;

        /// <summary>
        /// Armed when a press lands on an already selected region. If the button is released
        /// without moving while it is still enabled, OnMouseUp turns the drag into a plain focus
        /// click. Select2FocusTimerTick disarms it.
        /// </summary>
        private Timer select2focusTimer;
        /// <summary>
        /// Its Tag holds the point of the first click on a hidden part of a region. A second click
        /// on the same point while the timer is still enabled expands the hidden part.
        /// </summary>
        private Timer smartShiftTimer;
        /// <summary>
        /// Enabled by key value 120 on the Pocket platform and switched off again by its own tick.
        /// </summary>
        private Timer smartDecTimer;
        private Brush darkGreenBrush = new SolidBrush(Color.DarkGreen);
        private Brush blackBrush = new SolidBrush(Color.Black);
        private Brush redBrush = new SolidBrush(Color.Red);
        private Brush yellowBrush = new SolidBrush(Color.Yellow);
        /// <summary>
        /// While enabled, OnPaint draws the sur_paint pattern instead of the worksheet.
        /// sur_timer_Tick moves the repainted row downward.
        /// </summary>
        private Timer surTimer;
        internal Timer errorDisplayTimer;
        /// <summary>
        /// Emptied at the start of each normal paint and drawn after the page enumeration has run.
        /// Lines added between paints are therefore dropped.
        /// </summary>
        internal List<CustomLine> linesToDraw;
        internal int prevFullHeight;
        internal int prevHiddenHeight;

        /// <summary>
        /// Pointer locations of consecutive empty-area clicks, each one grid step right and down
        /// from the previous one. A click that breaks the chain clears it, and a fifth entry starts
        /// surTimer.
        /// </summary>
        private System.Collections.ArrayList surprise;
        private Brush brushRegion;
        /// <summary>
        /// Value of mouseCurrent at the left press. OnMouseUp compares against it to tell a click
        /// from a drag, then resets it to Point.Empty.
        /// </summary>
        private Point mouseBeforeMove;
        /// <summary>
        /// Offset from the grab point to the anchor outline (the last entry of selectedBounds).
        /// OnMouseMove subtracts it so the outlines follow the mouse without jumping.
        /// </summary>
        private Point vid1;
        /// <summary>
        /// Offset from the grab point to the union rectangle of all outlines. OnMouseMove uses it
        /// to stop a drag from moving that union past the worksheet's left or top edge.
        /// </summary>
        private Point vid2;
        /// <summary>
        /// Last mouse point in worksheet units, relative to the CurrentContext page offset. It is
        /// also the second corner of the rubber band, the first being Pointer.Center.
        /// </summary>
        protected Point mouseCurrent;
        /// <summary>
        /// Outlines drawn while isPickedUp is set. They are stored with the scroll offsets already
        /// subtracted and the page offset not yet added, which OnPaint and OnMouseMove add back.
        /// </summary>
        protected List<Rectangle> selectedBounds;
        /// <summary>
        /// Regions that were already selected when a Ctrl band started. SelectRegions flips their
        /// state for the part of the band that covers them, and SelectionType.None empties the
        /// list.
        /// </summary>
        protected List<RegionBase> SelectedRegions;

        private WorksheetEditStatus pageState;
        /// <summary>
        /// Number of pages, taken from PagesEnumerator.CurrentIndex after WorksheetResizer has
        /// enumerated every page.
        /// </summary>
        protected int PagesCount;
        private bool isDuplicated;
        private bool Hidden;

        /// <summary>
        /// Static, so it is shared by every instance. It holds the control that last got focus,
        /// which IsPrimaryView uses to choose among duplicated views.
        /// </summary>
        private static WorksheetControl PrimaryView;
        /// <summary>
        /// Left margin that centers the canvas in canvas mode, computed by GenerateOffset; it is 0
        /// in every other mode.
        /// </summary>
        public int OffsetX;
        private RegionBase currentRegion;

        #endregion

        #region Public Properties

        public LocationContext CurrentContext
        {
            get { return currentContext; }
            // PageStatusManager runs only when an existing context is replaced by one on a
            // different page. The first assignment, made by the constructor while currentContext
            // is still null, does not trigger it. Writes straight to currentContext, as in
            // SetCurrentsForRegion, skip this check entirely.
            set
            {
                bool update = this.currentContext != null && this.currentContext.PageIndex != value.PageIndex;
                this.currentContext = value;
                if (update)
                    PageStatusManager(false);
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public WorksheetEditStatus Status
        {
            get { return pageState; }
            set
            {
                // Assigning the current value returns early, so PageStatusManager only runs on a
                // real change.
                if (pageState == value)
                    return;
                pageState = value;
                PageStatusManager(false);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsDuplicated
        {
            get { return isDuplicated; }
            set
            {
                // Duplicated and single views dock their scroll bars differently, so the flag
                // change re-runs the OnResize layout at once.
                isDuplicated = value;
                OnResize(null);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public bool IsPrimaryView
        {
            // A single view is always primary. Among duplicated views, only the one that last
            // received focus is primary.
            get { return !isDuplicated || this == PrimaryView; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public PagesOptions PagesOptions { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public PageModel PageModel { get; set; }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IClipboardManager Clipboard { get; set; }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public LanguageHint LanguageNotifier { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public DynamicAssistance IntelliSense { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public SessionProfile SessionProfile { get; set; }

        public bool DrawGrid { get; set; }
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public RegionBase CurrentRegion
        {
            get { return currentRegion; }
            protected set
            {
                // The check compares references, so the event fires only on a real change of
                // region, including a change to or from null. Assigning the same region again
                // raises nothing.
                if (!object.ReferenceEquals(currentRegion, value))
                {
                    currentRegion = value;
                    if (this.OnCurrentRegionChanged != null)
                        OnCurrentRegionChanged.Invoke(currentRegion);
                }
            }
        }
        public bool HasCurrentRegion { get { return this.CurrentRegion != null; } }

        public int VerticalOffset
        {
            // Reads 0 while the bars do not exist yet. The matching setter drops the value in that
            // case.
            get { return this.vScrollBar == null ? 0 : this.vScrollBar.Value; }
            protected set { if (this.vScrollBar != null) this.vScrollBar.Value = value; }
        }

        public int HorizontalOffset
        {
            get { return this.hScrollBar == null ? 0 : this.hScrollBar.Value; }
            protected set { if (this.hScrollBar != null) this.hScrollBar.Value = value; }
        }

        #endregion

        #region Public Events
        protected event RegionEventHandler OnAttachEvent;
        protected event RegionEventHandler OnDetachEvent;
        public event RegionEventHandler OnCurrentRegionChanged;
        #endregion

        #region Worksheet Properties

        internal Size WorksheetSize
        {
            // Area left after the scroll bars, each edge reduced by ScrollBarWidth minus one
            // pixel. For a 500 by 300 control with a 17 pixel bar width, the result is 484 by 284.
            get { return new Size(Width - GlobalProfile.ScrollBarWidth + 1, Height - GlobalProfile.ScrollBarWidth + 1); }
        }

        public WorksheetCursor Pointer { get; set; }

        public float ScaleFactor
        {
            get { return scaleFactor; }
            set
            {
                // LargeChange is stored in worksheet units, so it becomes the visible bar length
                // divided by the scale. A 400 pixel bar at scale 2.0 gets 200. The scroll ranges
                // are then rebuilt and the view repainted before PageStatusManager runs.
                if (scaleFactor != value)
                {
                    scaleFactor = value;

                    if (this.vScrollBar != null && this.hScrollBar != null)
                    {
                        hScrollBar.LargeChange = AcceptScaleFactorReverse(hScrollBar.Width);
                        vScrollBar.LargeChange = AcceptScaleFactorReverse(vScrollBar.Height);
                    }

                    WorksheetResizer();
                    Refresh();

                    PageStatusManager(true);
                }
            }
        }
        /// <summary>
        /// Static brush and pen shared by every instance. They draw the rubber band and the
        /// picked-up outlines, with the band fill at alpha 60.
        /// </summary>
        private static Brush selectionBrush = new SolidBrush(Color.FromArgb(60, Color.FromArgb(0, 120, 200)));
        private static Pen selectionColor = new Pen(Color.FromArgb(51, 153, 255));
        
        #endregion

        public WorksheetControl(SessionProfile sessionProfile, Android.Content.Context context)
            : base(context)
        {
            // CurrentContext is assigned while currentContext is still null, so this does not call
            // PageStatusManager. Setting Size can raise OnResize, but that handler lays out scroll
            // bars only once Created is true.
            this.SessionProfile = sessionProfile;

            this.CurrentContext = new LocationContext(0, 0, Point.Empty);
            isDuplicated = false;
            PagesOptions = new PagesOptions();
            PageModel = new PageModel(sessionProfile.PageModel);

            DrawGrid = true;
            this.CurrentRegion = null;
            Pointer = new WorksheetCursor(this);
            gridSize = GlobalProfile.CanvasGridSize;

            isMouseDown = false;
            isPickedUp = false;
            xBar = 0;
            yBar = 0;
            xBarMax = 0;
            yBarMax = 0;
            mouseCurrent = Pointer.Location;
            surprise = new System.Collections.ArrayList();
            linesToDraw = new List<CustomLine>();
            brushRegion = new SolidBrush(SystemColors.Control);
            this.selStatus = 0;
            this.Size = new Size(100, 50);
            currentErrorSize = new Size();
            SelectedRegions = new List<RegionBase>();
            CreateParts();
        }

        /// <summary>
        /// Gates scroll bar, error popup and notifier work in many methods, so calls made before
        /// the parts exist change nothing.
        /// </summary>
        public bool Created { get; private set; }

        private void HideCursorIfRequired()
        {
            if (!Created) return;
            if (Hidden) return;
        }

        private void ShowCursorIfRequired(bool force)
        {
            if (!Created) return;
        }

        protected void UpdateScrollBarBookmarks()
        {
        }

        internal bool IsRegionFound(RegionBase region)
        {
            return false;
        }

        internal void RestartSearch(bool fromStart = true, bool doScroll = true)
        {
        }

        private void UpdateSearchPanelLocation()
        {
        }

        public virtual void RemoveRegions(RegionBase region)
        {
        }

        /// <summary>
        /// Turns the timer off again on its first tick, so a single key press keeps it enabled for
        /// one interval only.
        /// </summary>
        private void SmartDecTick(object sender, EventArgs e)
        {
            smartDecTimer.Enabled = false;
        }      

        #region WorksheetControl Events

        protected override void OnGotFocus(EventArgs e)
        {
            // Becoming the primary view here is what makes IsPrimaryView pick this control when
            // views are duplicated.
            PrimaryView = this;
            ShowCursorIfRequired(true);

            Invalidate();
            clipboardStatus = Clipboard.ContainsAny ? ClipboardStatus.HasData : ClipboardStatus.Empty;

            // Key-up events may have gone to another control while this one had no focus. Clearing
            // the flags stops a stale Ctrl or Shift state from changing the meaning of the next
            // click.
            GlobalProfile.IsAltKeyPressed = false;
            GlobalProfile.IsCtrlKeyPressed = false;
            GlobalProfile.IsShiftKeyPressed = false;

            PageStatusManager(true);

            base.OnGotFocus(e);
        }

        protected void OnAttachEventHelper(RegionBase region)
        {
            if (this.OnAttachEvent != null)
                OnAttachEvent(region);
        }

        protected void OnDetachEventHelper(RegionBase region)
        {
            if (this.OnDetachEvent != null)
                OnDetachEvent(region);
        }

        internal void GenerateOffset()
        {
            // Centers the scaled canvas in the visible width. With a visible width of 800 and a
            // canvas width of 600 at scale 1, the offset is 400 - 300 = 100. At scale 2 it would
            // be 400 - 600 = -200, which is raised to one grid step.
            if (PageModel.Mode == PageModelViewMode.CanvasModel)
            {
                var newOffset = WorksheetSize.Width / 2 - AcceptScaleFactor(PageModel.CanvasSize.Width) / 2;
                if (newOffset < GlobalProfile.CanvasGridSize) newOffset = GlobalProfile.CanvasGridSize;

                OffsetX = newOffset;
                Invalidate();
            }
            else
                OffsetX = 0;
        }

        protected override void OnResize(EventArgs e)
        {
            // A control with no drawable area (for example a minimized one) skips the layout, so
            // the bars are never given negative sizes.
            if (WorksheetSize.Width < 1 || WorksheetSize.Height < 1) return; 
            if (Created)
            {
                GenerateOffset();

                int hScrollWidth = Width - GlobalProfile.ScrollBarWidth + 1;
                int vScrollHeight = Height - GlobalProfile.ScrollBarWidth + 1;
                int hScrollLeft = 0;
                int vScrollTop = 0;
                int toDock = 0;

                // A single view moves both bars ScrollBarWidth - 1 pixels away from the top-left
                // corner. With Width 500 and a bar width of 17, the horizontal bar starts at x =
                // 16 and is 484 - 16 = 468 pixels long.
                if (!IsDuplicated)
                {
                    toDock = GlobalProfile.ScrollBarWidth - 1;
                    hScrollWidth -= toDock;
                    vScrollHeight -= toDock;
                    hScrollLeft += toDock;
                    vScrollTop += toDock;
                }

                // Both lengths are clamped at zero.
                if (hScrollWidth < 0)
                    hScrollWidth = 0;
                if (vScrollHeight < 0)
                    vScrollHeight = 0;

                hScrollBar.Size = new Size(hScrollWidth, GlobalProfile.ScrollBarWidth);
                hScrollBar.Location = new Point(hScrollLeft, Height - GlobalProfile.ScrollBarWidth);
                // LargeChange is a page in worksheet units, and SmallChange is one grid step.
                hScrollBar.LargeChange = AcceptScaleFactorReverse(hScrollBar.Width);
                hScrollBar.SmallChange = gridSize;

                vScrollBar.Size = new Size(GlobalProfile.ScrollBarWidth, vScrollHeight);
                vScrollBar.Location = new Point(Width - GlobalProfile.ScrollBarWidth, vScrollTop);
                vScrollBar.LargeChange = AcceptScaleFactorReverse(vScrollBar.Height);
                vScrollBar.SmallChange = gridSize;
                
                // Recorded for WorksheetResizer, which adds these lengths as scroll room, so they
                // must be set before it runs below.
                xBarWidth = hScrollBar.Width;
                yBarHeight = vScrollBar.Height;
                
                WorksheetResizer();
                UpdateSearchPanelLocation();
            }
            base.OnResize(e);
        }

        public void UpdatePageModel(PageModelViewMode mode)
        {
            // The mode changes layout and offsets, so OnResize runs before the context is
            // recomputed from the pointer location under the new layout.
            this.PageModel.Mode = mode;

            OnResize(null);

            CurrentContext = GetLocationContext(Pointer.Location);

            // With a current region, the context and pointer are rebuilt from that region.
            // Otherwise Pointer.Location is assigned its own value so that its setter runs again
            // under the new mode.
            if (this.HasCurrentRegion)
                SetCurrentsForRegion(this.CurrentRegion);
            else
                Pointer.Location = Pointer.Location;

            WorksheetResizer();
            RestartSearch(false, false);

            if (Created)
            {
                LanguageNotifier.Verify();
                IntelliSense.ScrollChanged(HorizontalOffset, VerticalOffset);
            }

            Invalidate();
        }
        #endregion

        #region Keyboard Events


        protected override void OnKeyUp(KeyEventArgs e)
        {           
            // Modifier flags come from the event itself, so releasing Ctrl or Shift clears them
            // even when the press was seen by another control.
            GlobalProfile.IsAltKeyPressed = e.Alt;
            GlobalProfile.IsCtrlKeyPressed = e.Control;
            GlobalProfile.IsShiftKeyPressed = e.Shift;

            if (this.HasCurrentRegion)
            {
                // The region gets the key first; if it marks the event handled, base handling is
                // skipped.
                CurrentRegion.OnKeyUp(e);
                if (e.Handled)
                    return;
            }
            
            base.OnKeyUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Pure modifier presses (Alt, Ctrl or Shift on their own) leave the cursor alone, so
            // holding a modifier before clicking does not hide it.
            if (e.KeyData != (Keys.Alt | Keys.Menu) && e.KeyData != (Keys.Control | Keys.ControlKey) && e.KeyData != (Keys.Shift | Keys.ShiftKey))
                HideCursorIfRequired();
            GlobalProfile.IsAltKeyPressed = e.Alt;
            GlobalProfile.IsCtrlKeyPressed = e.Control;
            GlobalProfile.IsShiftKeyPressed = e.Shift;
            // Exactly one branch of this chain runs and turns the shortcut into a symbol or
            // command string for Insert. Because && binds tighter than ||, Shift+Enter inserts
            // "\r" even without a current region, while Ctrl+Enter needs one. Plain arrows and
            // Delete insert their key name in upper case, such as "LEFT" or "DELETE", while
            // modified arrows reach the later CLEFT, SLEFT and similar branches.
            if (e.KeyData == (Keys.Control | Keys.Shift | Keys.P))
                this.Insert("π");
            else if (e.KeyData == (Keys.Control | Keys.Shift | Keys.Z))
                this.Insert("∞");
            else if (e.Control && e.KeyValue == (int)Keys.OemPeriod)
                this.Insert("==");
            else if (e.KeyData == (Keys.Control | Keys.Space))
                this.Insert("AUTOCOMPLETION");
            else if (e.KeyData == Keys.F12)
                this.Insert("GOTODEFINITION");
            else if (e.Control && e.KeyValue == (int)Keys.Oem5)
                this.Insert(Functions.Nthroot + "(" + this.SessionProfile.ArgumentsSeparator);
            else if (e.KeyData == (Keys.Control | Keys.D1))
                this.Insert(Functions.Transpose + "(");
            else if (e.KeyData == (Keys.Control | Keys.D3))
                this.Insert("≠");
            else if (e.KeyData == (Keys.Control | Keys.D8))
                this.Insert("†");
            else if (e.KeyData == (Keys.Control | Keys.D9))
                this.Insert("≤");
            else if (e.KeyData == (Keys.Control | Keys.D0))
                this.Insert("≥");
            else if (e.KeyCode == Keys.Oemplus && e.Control)
                this.Insert("≡");
            else if (e.KeyData == (Keys.Control | Keys.Z))
                this.Insert("UNDO");
            else if (e.KeyData == (Keys.Control | Keys.Y))
                this.Insert("REDO");
            else if (e.KeyData == (Keys.Control | Keys.X))
                this.Insert("CUT");
            else if (e.KeyData == (Keys.Control | Keys.C) || e.KeyData == (Keys.Control | Keys.Insert))
                this.Insert("COPY");
            else if (e.KeyData == (Keys.Control | Keys.V) || e.KeyData == (Keys.Shift | Keys.Insert))
                this.Insert("PASTE");
            else if (e.KeyData == (Keys.Control | Keys.A))
                this.Insert("SELECTALL");
            else if (e.KeyData == (Keys.Control | Keys.B))
                this.Insert("BOLD");
            else if (e.KeyData == (Keys.Control | Keys.I))
                this.Insert("ITALIC");
            else if (e.KeyData == (Keys.Control | Keys.U))
                this.Insert("UNDERLINE");
            else if (e.KeyData == (Keys.Control | Keys.G))
                this.Insert("TOGREEK");
            else if (HasCurrentRegion && e.KeyData == (Keys.Control | Keys.Enter) || e.KeyData == (Keys.Shift | Keys.Enter))
                this.Insert("\r");
            else if (e.KeyData == Keys.PageUp)
                this.Insert("PAGEUP");
            else if (e.KeyData == Keys.PageDown)
                this.Insert("PAGEDOWN");
            else if (e.KeyData == Keys.Home)
                this.Insert("HOME");
            else if (e.KeyData == Keys.End)
                this.Insert("END");
            else if (e.KeyData == Keys.Left || e.KeyData == Keys.Right || e.KeyData == Keys.Up || e.KeyData == Keys.Down || e.KeyData == Keys.Delete)
                this.Insert(e.KeyData.ToString().ToUpper(CultureInfo.InvariantCulture));
            else if (e.KeyData == (Keys.Control | Keys.Left))
                this.Insert("CLEFT");
            else if (e.KeyData == (Keys.Control | Keys.Right))
                this.Insert("CRIGHT");
            else if (e.KeyData == (Keys.Shift | Keys.Left) || e.KeyData == (Keys.Control | Keys.Shift | Keys.Left))
                this.Insert("SLEFT");
            else if (e.KeyData == (Keys.Shift | Keys.Right) || e.KeyData == (Keys.Control | Keys.Shift | Keys.Right))
                this.Insert("SRIGHT");
            else if (e.KeyData == (Keys.Shift | Keys.Tab))
                this.Insert("BTAB");
            else if (e.KeyData == Keys.Tab)
                this.Insert("TAB");
            else if (e.KeyData == Keys.F8)
                this.Insert("RENAME");
            else if (e.KeyData == (Keys.Control | Keys.Shift | Keys.K) || e.KeyData == (Keys.Control | Keys.K))
                this.Insert("SPECIALCHARS");
            else if (e.KeyData == (Keys.Control | Keys.F8))
                this.Insert("TOGGLEBREAKPOINT");
            else if (e.KeyData == (Keys.Control | Keys.Q))
                this.Insert("INSERTSECTION");
            else if (GlobalProfile.Platform == PlatformType.Pocket)
            {
                // Pocket platform only: key value 119 starts the selStatus sequence and 120
                // enables smartDecTimer.
                if (e.KeyValue == 119)
                {
                    if (selStatus == 0)
                        selStatus = 1;
                }
                else if (e.KeyValue == 120)
                    smartDecTimer.Enabled = true;
            }

            // Even after a command was inserted above, the key is still offered to the current
            // region. Only when the region does not handle it are plugin shortcuts checked and
            // base handling run.
            if (HasCurrentRegion)
            {
                CurrentRegion.OnKeyDown(e);
                if (e.Handled) return;
            }

            // CheckPluginKeyStrokes returns at once when a region is current, so plugin shortcuts
            // only work on the empty worksheet.
            CheckPluginKeyStrokes(e.KeyData, '\0');

            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // A plugin action already fired in OnKeyDown, so this key press skips the plugin check
            // once and clears the flag.
            if (keyHandled)
                keyHandled = false;
            else if (CheckPluginKeyStrokes(Keys.None, e.KeyChar))
            {
                e.Handled = true;
                return;
            }

            if (HasCurrentRegion)
            {
                CurrentRegion.OnKeyPress(e);
                if (e.Handled) return;
            }

            // Characters 9 and Shift+13 are left out because OnKeyDown already inserted "TAB",
            // "BTAB" or "\r" for those keys. Ctrl combinations are left out unless Alt is also
            // held, so Ctrl+Alt characters still reach Insert. Characters 28 and 16 are never
            // inserted, and on Pocket character 27 becomes "\b".
            if (GlobalProfile.Platform == PlatformType.Pocket && e.KeyChar == 27)
            {
                this.Insert("\b");
                e.Handled = true;
            }
            else if ((!GlobalProfile.IsCtrlKeyPressed && e.KeyChar != 28 && e.KeyChar != 9 && e.KeyChar != 16 && (!GlobalProfile.IsShiftKeyPressed || e.KeyChar != 13)) || (GlobalProfile.IsCtrlKeyPressed && GlobalProfile.IsAltKeyPressed))
            {
                // On Pocket, typing Enter while the selStatus sequence is running moves it to its
                // final value 2.
                if (GlobalProfile.Platform == PlatformType.Pocket && e.KeyChar == 13 && selStatus > 0)
                    selStatus = 2;
                this.Insert(e.KeyChar.ToString());
                e.Handled = true;
            }

            base.OnKeyPress(e);
        }
        #endregion

        #region Mouse Events

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        public override void Refresh()
        {
            base.Refresh();
        }

        protected void SetCurrentsForRegion(RegionBase region)
        {
            // The callback returns true only for the page entry that holds this region, and
            // records its page index, top correction and offset. It writes currentContext
            // directly, so no PageStatusManager call happens during the walk.
            var enumerator = new PagesEnumerator(this, delegate(RegionsEnumerator regions, int pageIndex, Point offset)
            {
                if (!object.ReferenceEquals(region, regions.Current)) return false;

                currentContext = new LocationContext(
                    pageIndex, regions.TopCorrection,
                    offset
                );

                return true;
            });
            enumerator.MoveToEnd();

            // Once the context is known, the region is focused, scrolled into view, and the
            // pointer is moved to its grid-snapped top-left corner.
            region.Focused = true;
            ScrollToRegion(region, true);
            SetInvisibleCursor(false);
        }

        protected bool? HandleMouseLocationChange(Point pnt, bool mouseEvent)
        {
            // Reset current region.
            RegionBase excurrent = this.CurrentRegion;
            // The previous region and its focus state are captured before CurrentRegion is
            // cleared. Clearing it fires OnCurrentRegionChanged with null, which is why
            // OnMouseDown restores the old region when nothing is found.
            bool excurrentFocused = excurrent != null ? excurrent.Focused : false;
            this.CurrentRegion = null;

            bool mdHandled = false;
            // For non-mouse calls pnt is a grid cell corner, so half a grid step is added to test
            // the cell's center. With gridSize 10 the test point moves by 5 in both axes.
            int half = gridSize / 2;

            // Find region under mouse.
            var enumerator = new PagesEnumerator(this, delegate(RegionsEnumerator regions, int pageIndex, Point offset)
            {
                // Hidden regions and regions with a RemoteOwner are never hit, so they cannot
                // become current through the mouse.
                if (!regions.Visible) return false;
                if (!String.IsNullOrEmpty(regions.Current.RemoteOwner)) return false;

                // Is the mouse over a region?
                if (!regions.Current.IsPointInRegion(
                    mouseEvent ? new Point(pnt.X - offset.X, pnt.Y - offset.Y) : new Point(pnt.X + half, pnt.Y + half),
                    regions.TopCorrection
                )) return false;

                // Defocus the previous one.
                if (excurrent != null && !ReferenceEquals(excurrent, regions.Current) && excurrentFocused)
                {
                    // Only a different, previously focused region loses focus here. Clicking again
                    // inside the same region keeps its focus and its error popup.
                    excurrent.Focused = false;
                    excurrent.Invalidate();
                    // Hide error - user moves outside of it.
                    HideError();
                }

                // Mark as current.
                this.CurrentRegion = regions.Current;
                // Assigned through the property, so moving to a region on another page runs
                // PageStatusManager.
                this.CurrentContext = new LocationContext(
                    pageIndex, regions.TopCorrection,
                    offset
                );
                // With Ctrl held, mouseCurrent keeps its old value, so a Ctrl-click does not move
                // the anchor of an ongoing selection.
                if (!GlobalProfile.IsCtrlKeyPressed)
                    mouseCurrent = mouseEvent ? new Point(pnt.X - offset.X, pnt.Y - offset.Y) : pnt;

                // Returning from the callback is not enough, so this flag tells the code after the
                // enumeration that a region was hit.
                mdHandled = true;
                return true;
            });

            while (enumerator.MoveNext())
            {
                if (!mdHandled)
                {
                    // When no region was hit, each page entry is tested with X fixed at
                    // ActiveBounds.X, so only the vertical position decides whether the mouse is
                    // beside that entry.
                    Point mouseTest = new Point(enumerator.Current.ActiveBounds.X, pnt.Y + (mouseEvent ? 0 : enumerator.Offset.Y));
                    Point cur = mouseEvent ? new Point(pnt.X - enumerator.Offset.X, pnt.Y - enumerator.Offset.Y) : pnt;

                    // A point inside the active area puts the pointer there. Returning false means
                    // the press was handled without any region becoming current.
                    if (enumerator.Current.ActiveBounds.Contains(mouseTest))
                    {
                        this.CurrentContext = enumerator.GetCurrentContext();
                        mouseCurrent = cur;
                        Pointer.Location = mouseCurrent;
                        return false;
                    }

                    // The point lies in the hidden part of an entry (inside Bounds but below
                    // ActiveBounds). The first click places the pointer on the last grid row of
                    // the active part and arms smartShiftTimer with the point.
                    if (mouseEvent && enumerator.Current.Bounds.Contains(mouseTest))
                    {
                        if (smartShiftTimer != null && smartShiftTimer.Enabled)
                        {
                            // A second click on exactly the same point while the timer runs shifts
                            // the content below by the hidden height. For Bounds height 1000 and
                            // ActiveBounds height 800, that shift is 200 from the active bottom.
                            if (smartShiftTimer.Tag is Point && (Point)smartShiftTimer.Tag == cur)
                            {
                                smartShiftTimer.Stop();
                                this.ShiftY(
                                    enumerator.Current.Bounds.Height - enumerator.Current.ActiveBounds.Height,
                                    enumerator.Current.ActiveBounds.Bottom - enumerator.Offset.Y
                                );
                                this.CurrentContext = enumerator.GetCurrentContext();
                                mouseCurrent = cur;
                                Pointer.Location = mouseCurrent;
                                this.Invalidate();
                            }
                        }
                        else
                        {
                            if (smartShiftTimer != null)
                            {
                                smartShiftTimer.Start();
                                smartShiftTimer.Tag = cur;
                            }
                            // Place the pointer at the end of "hidden" region.
                            this.CurrentContext = enumerator.GetCurrentContext();
                            // ActiveBounds.Bottom is taken in page space, hence the offset; one
                            // grid step is subtracted so the pointer lands on the last row still
                            // inside the active part.
                            mouseCurrent = new Point(cur.X, enumerator.Current.ActiveBounds.Bottom - enumerator.Offset.Y - GlobalProfile.CanvasGridSize);
                            Pointer.Location = mouseCurrent;
                        }
                        return false;
                    }
                }
            }

            // A press below all content puts the pointer there. In canvas mode Y is snapped to one
            // grid step below the content, and the context takes the last page reached by the
            // enumeration.
            if (!mdHandled && mouseEvent)
            {
                // It's below any worksheet region. Place cursor there.
                if (pnt.Y + (mouseEvent ? 0 : enumerator.Offset.Y) > enumerator.FullHeight)
                {
                    var cur = mouseEvent ? new Point(pnt.X - enumerator.Offset.X, pnt.Y - enumerator.Offset.Y) : pnt;
                    if (PageModel.Mode == PageModelViewMode.CanvasModel)
                        cur.Y = enumerator.FullHeight - enumerator.Offset.Y + GlobalProfile.CanvasGridSize;
                    this.CurrentContext = new LocationContext(
                        enumerator.CurrentIndex, enumerator.CollapsedHeight,
                        enumerator.Offset
                    );
                    mouseCurrent = cur;
                    Pointer.Location = mouseCurrent;
                    return false;
                }
            }

            // Tri-state result: true when a region was hit, false (returned earlier) when the
            // pointer was placed in empty space, and null when neither happened.
            return mdHandled ? new bool?(true) : null;
        }

        protected bool SetCurrentsForPoint(Point e, MouseButtons buttons)
        {
            // Screen pixels become worksheet units by dividing by the scale and adding the scroll
            // offset. At e.X 300, scale 1.5 and a horizontal offset of 40, X becomes 200 + 40 =
            // 240.
            Point mouse = new Point(AcceptScaleFactorReverse(e.X) + HorizontalOffset, AcceptScaleFactorReverse(e.Y) + VerticalOffset);

            bool? handle = HandleMouseLocationChange(mouse, true);
            // Only a null result reports failure to the caller. False means the pointer was
            // already placed, so nothing more is done here.
            if (handle == null) return false;
            if (handle == false) return true;

            // Mouse coordinates adjusted to relate to region.
            int x = mouse.X - CurrentContext.Offset.X;
            // Region-local coordinates: the page offset of the context found above is removed.
            int y = mouse.Y - CurrentContext.Offset.Y;

            if (CurrentRegion == CurrentRegion)
            {
                // A Ctrl press on a focused region drops its focus but keeps it current. Assigning
                // the same reference again raises no change event.
                if (GlobalProfile.IsCtrlKeyPressed && CurrentRegion.Focused)
                {
                    var cur = CurrentRegion;
                    CurrentRegion.Focused = false;
                    CurrentRegion = cur;
                }

                // A press on a selected region starts a drag of the whole selection and arms
                // select2focusTimer. A quick release without moving then becomes a focus click in
                // OnMouseUp.
                if (CurrentRegion.Selected)
                {
                    select2focusTimer.Enabled = true;
                    isPickedUp = true;
                    PreSelect(CurrentRegion, new Point(x, y));
                }
                else
                {
                    // A click between the inner bounds and the thick border picks the region up.
                    Point pos = new Point(x, y + CurrentContext.CollapsedHeight);
                    Rectangle bounds = CurrentRegion.InnerBounds;
                    Rectangle boundsInr = CurrentRegion.InnerBounds;
                    // The hit ring runs from 4 pixels inside InnerBounds to 1 pixel outside it.
                    // For InnerBounds (10,10,100,50), bounds becomes (14,14,92,42) and boundsInr
                    // becomes (9,9,102,52), so a press at (12,30) picks the region up. The point
                    // gets CollapsedHeight added because InnerBounds ignores collapsing.
                    bounds.Inflate(-4, -4);
                    boundsInr.Inflate(1, 1);

                    if (!bounds.Contains(pos) && boundsInr.Contains(pos))
                    {
                        CurrentRegion.Focused = true;
                        isPickedUp = true;

                        // A single outline, inset by 2 pixels and stored relative to the scroll
                        // offsets, stands for the picked-up region. vid1 and vid2 are set from it
                        // here, as PreSelect does for a selection.
                        selectedBounds = new List<Rectangle>();
                        selectedBounds.Add(
                            new Rectangle(
                                CurrentRegion.Location.X - HorizontalOffset + 2,
                                CurrentRegion.Location.Y - CurrentContext.CollapsedHeight - VerticalOffset + 2,
                                CurrentRegion.Size.Width - 4, CurrentRegion.Size.Height - 4
                            )
                        );
                        vid1 = new Point(x - selectedBounds[0].Left - HorizontalOffset, y - selectedBounds[0].Top - VerticalOffset);
                        vid2 = new Point(x - CurrentRegion.Location.X, y - (CurrentRegion.Location.Y - CurrentContext.CollapsedHeight));
                    }
                    else if (!GlobalProfile.IsCtrlKeyPressed)
                    {
                        // A plain press inside the region is forwarded in region-local
                        // coordinates: the InnerBounds origin and a 4 pixel padding are removed,
                        // and CollapsedHeight is added back.
                        CurrentRegion.OnMouseDown(new MouseEventArgs(buttons, 1, x - CurrentRegion.InnerBounds.Left - 4, y - CurrentRegion.InnerBounds.Top + CurrentContext.CollapsedHeight - 4, 0));
                        ScrollToRegion(CurrentRegion, false);
                    }

                    // The worksheet pointer is hidden whenever a region takes the press.
                    Pointer.Hide(true);
                }
            }
            else if (CurrentRegion.Focused)
            {
                CurrentRegion.Focused = false;
                CurrentRegion.Invalidate();
            }

            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The completion list is hidden and the control takes focus before anything else. A
            // press that arrives while the previous one is still down gets a synthetic release
            // first.
            ShowCursorIfRequired(true);

            base.OnMouseDown(e);

            // Besides already hiding completion menu on region-parent region click,
            // also do it here.
            IntelliSense.Hide();

            Focus();
            if (isMouseDown)
                OnMouseUp(e);

            // Any press stops the surTimer pattern and repaints the normal worksheet.
            if (surTimer != null && surTimer.Enabled)
            {
                surTimer.Enabled = false;
                Invalidate();
            }

            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = true;

                RegionBase oldCurrent = CurrentRegion;
                bool wasFocused = oldCurrent != null ? oldCurrent.Focused : false;

                // Nothing was found under the point. HandleMouseLocationChange cleared
                // CurrentRegion, so the old one is put back and the press ends here.
                if (!SetCurrentsForPoint(e.Location, e.Button))
                {
                    CurrentRegion = oldCurrent;
                    isMouseDown = true;
                    return;
                }

                mouseBeforeMove = mouseCurrent;

                if (!isPickedUp)
                {
                    if (HasCurrentRegion)
                    {
                        // The worksheet is only resized when no region was current before this
                        // press.
                        SetInvisibleCursor(oldCurrent == null);
                    }
                    else if (GlobalProfile.IsShiftKeyPressed)
                    {
                        // Shift+press on empty space starts a band from the existing pointer to
                        // the mouse, and one move is run at once so the band shows immediately.
                        isRectangleSelecting = true;
                        mouseCurrent = Pointer.Location;
                        OnMouseMove(e);
                        Invalidate();
                    }
                    else
                    {
                        // Other (not current) regions are already defocused.
                        if (wasFocused && CurrentRegion != oldCurrent)
                            oldCurrent.Focused = false;

                        HideError();
                        Pointer.Hide(true);
                        Pointer.Location = new Point(GlobalProfile.Grider(mouseCurrent.X), GlobalProfile.Grider(mouseCurrent.Y));
                        
                        #region Easter Egg

                        // Each click must land exactly one grid step right and down from the last
                        // recorded one. The fifth click in a row enables surTimer, and any other
                        // click clears the chain.
                        if (surprise.Count == 0 || (((Point)surprise[surprise.Count - 1]).X + gridSize == Pointer.Location.X && ((Point)surprise[surprise.Count - 1]).Y + gridSize == Pointer.Location.Y))
                        {
                            surprise.Add(Pointer.Location);
                            if (surprise.Count == 5)
                            {
                                Invalidate();
                                surTimer.Enabled = true;
                            }
                        }
                        else
                            surprise.Clear();

                        #endregion

                        // A plain press on empty space starts a new band. With Ctrl, the current
                        // selection is saved so SelectRegions can flip it; otherwise the saved
                        // list starts empty.
                        isRectangleSelecting = true;
                        WorksheetResizer();
                        SelectedRegions = GlobalProfile.IsCtrlKeyPressed ? GetSelectedRegions() : new List<RegionBase>();
                        Pointer.Invalidate();
                    }
                }

                // Leaving a region that is empty and unfocused deletes it. A RegionTranslatable is
                // kept instead when its RemoveCurrentValue returns true.
                if (oldCurrent != null && oldCurrent.IsEmpty() && !oldCurrent.Focused)
                {
                    if (!(oldCurrent is RegionTranslatable && ((RegionTranslatable)oldCurrent).RemoveCurrentValue()))
                    {
                        RemoveRegions(oldCurrent);
                    }
                }
            }

            // Runs for every button, including presses that do not set isMouseDown.
            PageStatusManager(false);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            ShowCursorIfRequired(false);

            base.OnMouseMove(e);
            if (vScrollBar == null || hScrollBar == null) return;

            // Translate point to user perspective.
            int mousex = AcceptScaleFactorReverse(e.X) + HorizontalOffset - CurrentContext.Offset.X;
            int mousey = AcceptScaleFactorReverse(e.Y) + VerticalOffset - CurrentContext.Offset.Y;
            Point pnt = new Point(mousex, mousey);

            // User presses left button on a modifiable area.
            if (isMouseDown && (mouseCurrent.X != e.X + hScrollBar.Value || mouseCurrent.Y != e.Y + vScrollBar.Value))
            {
                // oldBand is the rubber band before mouseCurrent moves. It is kept so the union of the
                // old and new bands can be repainted further down.
                Rectangle oldBand = Worksheet.NormalizeRectangle(Pointer.Center.X, mouseCurrent.X, Pointer.Center.Y, mouseCurrent.Y);
                // oldBand was computed from the previous mouseCurrent just above, so it must be
                // built before this assignment.
                mouseCurrent = pnt;

                // Dragging outlines only works in Editable status. In any other status a picked-up
                // press falls through to the region and band handling below.
                if (isPickedUp && Status == WorksheetEditStatus.Editable)
                {
                    // Scroll to that point if necessary.
                    if (mouseCurrent.X + CurrentContext.Offset.X - hScrollBar.Value < (gridSize - 1) / 2 && hScrollBar.Value >= hScrollBar.SmallChange)
                        hScrollBar.Value -= hScrollBar.SmallChange;
                    // Coming within (gridSize - 1) / 2 units of a visible edge scrolls one
                    // SmallChange toward it, and never past 0 or Maximum minus the bar length.
                    // With gridSize 10 the margin is 4 units.
                    if (mouseCurrent.X + CurrentContext.Offset.X - hScrollBar.Value > AcceptScaleFactorReverse(WorksheetSize.Width) - (gridSize - 1) / 2 &&
                            hScrollBar.Value <= hScrollBar.Maximum - hScrollBar.Width - hScrollBar.SmallChange)
                        hScrollBar.Value += hScrollBar.SmallChange;
                    if (mouseCurrent.Y + CurrentContext.Offset.Y - vScrollBar.Value < (gridSize - 1) / 2 && vScrollBar.Value >= vScrollBar.SmallChange)
                        vScrollBar.Value -= vScrollBar.SmallChange;
                    if (mouseCurrent.Y + CurrentContext.Offset.Y - vScrollBar.Value > AcceptScaleFactorReverse(WorksheetSize.Height) - (gridSize - 1) / 2 &&
                            vScrollBar.Value <= vScrollBar.Maximum - vScrollBar.Height - vScrollBar.SmallChange)
                        vScrollBar.Value += vScrollBar.SmallChange;

                    // Selection rect size. Not always equal to mouse move delta - selection can't
                    // begin outside of worksheet.
                    Point point = Point.Empty;

                    // Page offset difference between the page where the drag started and the page
                    // under the mouse, so the top-edge limit is checked in the start page's space.
                    int offsetDelta = CurrentContext.Offset.Y - GetLocationContext(mouseCurrent).Offset.Y;
                    // If the union rectangle's left edge (mouseCurrent.X - vid2.X) would go
                    // negative, X is computed as if the mouse sat at vid2.X, which holds that edge
                    // at 0. The Y test below does the same for the top edge after adding
                    // offsetDelta.
                    if (mouseCurrent.X - vid2.X >= 0 && mouseCurrent.X - vid2.X + hScrollBar.Value <= Int32.MaxValue)
                        point.X = mouseCurrent.X - vid1.X - hScrollBar.Value;
                    else
                        point.X = vid2.X - vid1.X - hScrollBar.Value;
                    if (mouseCurrent.Y - vid2.Y + offsetDelta >= 0 && mouseCurrent.Y - vid2.Y + offsetDelta + vScrollBar.Value <= Int32.MaxValue)
                        point.Y = mouseCurrent.Y - vid1.Y - vScrollBar.Value;
                    else
                        point.Y = vid2.Y - offsetDelta - vid1.Y - vScrollBar.Value;

                    // Each outline's old area is repainted, then the outline is moved so the
                    // anchor (last entry) lands on point while the others keep their distance from
                    // it. The loop runs forward, so the anchor is moved last and earlier entries
                    // use its old position.
                    for (int i = 0; i < selectedBounds.Count; i++)
                    {
                        Invalidate(selectedBounds[i].Left + CurrentContext.Offset.X, selectedBounds[i].Top + CurrentContext.Offset.Y, selectedBounds[i].Width, selectedBounds[i].Height, true);
                        selectedBounds[i] = new Rectangle(point.X + selectedBounds[i].Left - selectedBounds[selectedBounds.Count - 1].Left,
                                                          point.Y + selectedBounds[i].Top - selectedBounds[selectedBounds.Count - 1].Top,
                                                          selectedBounds[i].Width, selectedBounds[i].Height);
                        Invalidate(selectedBounds[i].Left + CurrentContext.Offset.X, selectedBounds[i].Top + CurrentContext.Offset.Y, selectedBounds[i].Width, selectedBounds[i].Height, true);
                    }
                }
                else
                {
                    if (HasCurrentRegion)
                    {
                        // A Ctrl-drag that starts on a region selects it and switches into the
                        // picked-up drag of the selection.
                        if (GlobalProfile.IsCtrlKeyPressed)
                        {
                            CurrentRegion.Selected = true;
                            PreSelect(CurrentRegion, mouseCurrent);
                            isPickedUp = true;
                            Pointer.Invalidate();
                        }
                        else if (!IsRegionsSelected())
                        {
                            CurrentRegion.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, mouseCurrent.X - CurrentRegion.InnerBounds.Left - 4, mouseCurrent.Y - CurrentRegion.InnerBounds.Top + CurrentContext.CollapsedHeight - 4, 0));
                        }
                    }
                    else if (isRectangleSelecting)
                    {
                        // The band auto-scroll tests screen pixels, since AcceptScaleFactor is
                        // applied here, while the picked-up path above tests worksheet units.
                        if (AcceptScaleFactor(mouseCurrent.X - hScrollBar.Value + CurrentContext.Offset.X) < (gridSize - 1) / 2 && hScrollBar.Value >= hScrollBar.SmallChange)
                            hScrollBar.Value -= hScrollBar.SmallChange;
                        if (AcceptScaleFactor(mouseCurrent.X - hScrollBar.Value + CurrentContext.Offset.X) > WorksheetSize.Width - (gridSize - 1) / 2 &&
                                hScrollBar.Value <= hScrollBar.Maximum - hScrollBar.Width - hScrollBar.SmallChange)
                            hScrollBar.Value += hScrollBar.SmallChange;
                        if (AcceptScaleFactor(mouseCurrent.Y - vScrollBar.Value + CurrentContext.Offset.Y) < (gridSize - 1) / 2 && vScrollBar.Value >= vScrollBar.SmallChange)
                            vScrollBar.Value -= vScrollBar.SmallChange;
                        if (AcceptScaleFactor(mouseCurrent.Y - vScrollBar.Value + CurrentContext.Offset.Y) > WorksheetSize.Height - (gridSize - 1) / 2 &&
                                vScrollBar.Value <= vScrollBar.Maximum - vScrollBar.Height - vScrollBar.SmallChange)
                            vScrollBar.Value += vScrollBar.SmallChange;


                        Rectangle newBand = Worksheet.NormalizeRectangle(Pointer.Center.X, mouseCurrent.X, Pointer.Center.Y, mouseCurrent.Y);

                        // The selection is recomputed from the new band. The repaint covers the
                        // union of the old and new bands, widened by 2 units and enlarged by 5, so
                        // no stale band edge stays on screen.
                        SelectRegions(SelectionType.ByRectangle);
                        int left = System.Math.Min(newBand.Left, oldBand.X), top = System.Math.Min(newBand.Top, oldBand.Y);
                        int width = System.Math.Max(newBand.Width, oldBand.Right - left), height = System.Math.Max(newBand.Height, oldBand.Bottom - top);
                        Invalidate(
                            left - 2 - hScrollBar.Value + CurrentContext.Offset.X,
                            top - 2 - vScrollBar.Value + CurrentContext.Offset.Y,
                            width + 5, height + 5, true
                        );
                    }
                }
            }
            else if (!isMouseDown && HasCurrentRegion && CurrentRegion.InnerBounds.Contains(new Point(pnt.X, pnt.Y + CurrentContext.CollapsedHeight)))
            {
                // User no longer holds left button, but is over a modifiable area.
                // Forward the mouse event to the current region only if mouse is still inside of it.
                CurrentRegion.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, pnt.X - CurrentRegion.InnerBounds.Left - 4, pnt.Y - CurrentRegion.InnerBounds.Top + CurrentContext.CollapsedHeight - 4, 0));
            }
        }

        private void PreSelect(RegionBase ctrl, Point e)
        {
            // Builds one outline for every visible selected region, including the region passed in
            // when it is selected. At the same time, rect grows from the region's own rectangle
            // into the union of all outlines.
            selectedBounds = new List<Rectangle>();
            Rectangle rect = new Rectangle(ctrl.Location.X, ctrl.Location.Y, ctrl.Size.Width, ctrl.Size.Height);
            
            RegionsEnumerator enumer = GetRegionsEnumeratorInternal();
            enumer.FilterNonSelected = true;
            enumer.FilterInvisible = true;
            while (enumer.MoveNext())
            {
                int cL = rect.Left, cT = rect.Top, cR = rect.Right, cB = rect.Bottom;
                // Outlines are stored relative to the scroll offsets with a 2 pixel inset.
                // TopCorrection is removed only for entries the enumerator reports as visible.
                Rectangle r = new Rectangle(enumer.Current.Location.X - HorizontalOffset + 2, enumer.Current.Location.Y - (enumer.Visible ? enumer.TopCorrection : 0) - VerticalOffset + 2, enumer.Current.Size.Width, enumer.Current.Size.Height);
                selectedBounds.Add(r);
                if (r.Left < rect.Left)
                    cL = r.Left;
                if (r.Right > rect.Right)
                    cR = r.Right;
                if (r.Top < rect.Top)
                    cT = r.Top;
                if (r.Bottom > rect.Bottom)
                    cB = r.Bottom;
                rect = new Rectangle(cL,cT,cR-cL,cB-cT);
            }
            // With no selected region, vid1 and vid2 keep their previous values.
            if (selectedBounds.Count == 0)
                return;
            // vid1 refers to the last outline, which OnMouseMove uses as the anchor; vid2 refers
            // to the union rectangle used for edge clamping.
            vid1 = new Point(e.X - selectedBounds[selectedBounds.Count - 1].Left - HorizontalOffset, e.Y - selectedBounds[selectedBounds.Count - 1].Top - VerticalOffset);
            vid2 = new Point(e.X - rect.Left - HorizontalOffset, e.Y - rect.Top - VerticalOffset);
        }

        public void ResetCurrentRegion()
        {
            CurrentRegion = null;
        }

        private List<RegionBase> GetNestedRegions(RegionBase region, out int height)
        {
            List<RegionBase> list = new List<RegionBase>();
            height = 0;
            // Only a collapsed, top-marked AreaRegion has nested regions. Any other input gives an
            // empty list and height 0.
            if (!(region is AreaRegion) || !((AreaRegion)region).Top || !((AreaRegion)region).Collapsed)
                return list;

            bool afterRegion = false;
            // Nesting counter: the region itself counts 1, each later top AreaRegion adds 1 and
            // each other AreaRegion subtracts 1. At 0 the matching closing area has been reached.
            // For A-top, r1, B-top, B-end, A-end, the list is r1, B-top, B-end, A-end, and height
            // is A-end.Y minus A-top.Y. If the count never reaches 0, the list holds every later
            // region and height stays 0.
            int collapseCount = 0;
            foreach (RegionBase other in GetRegionsEnumeratorInternal())
            {
                if (other == region)
                {
                    afterRegion = true;
                    collapseCount++;
                }
                else if (afterRegion)
                {
                    list.Add(other);
                    if (other is AreaRegion) collapseCount += ((AreaRegion)other).Top ? 1 : -1;
                    if (collapseCount == 0)
                    {
                        height = other.Location.Y - region.Location.Y;
                        break;
                    }
                }
            }
            return list;
        }

        internal bool IsRegionsSelected()
        {
            RegionsEnumerator enumerator = GetRegionsEnumeratorInternal();
            enumerator.FilterNonSelected = true;
            // The loop body returns on the first selected region, so the answer comes without
            // walking the rest.
            while (enumerator.MoveNext())
                return true;
            return false;
        }

        protected List<RegionBase> GetSelectedRegions()
        {
            // Regions come back in enumeration order, filtered to selected ones.
            List<RegionBase> ret = new List<RegionBase>();
            RegionsEnumerator enumerator = GetRegionsEnumeratorInternal();
            enumerator.FilterNonSelected = true;
            while (enumerator.MoveNext())
                ret.Add(enumerator.Current);
            return ret;
        }

        public Rectangle GetRegionsBounds(bool selected, int sizeLimit = 0)
        {
            int x = Int32.MaxValue, y = Int32.MaxValue, cr = 0, cb = 0;

            using (RegionsEnumerator enumer = GetRegionsEnumeratorInternal())
            {
                enumer.FilterInvisible = true;
                while (enumer.MoveNext())
                {
                    RegionBase current = enumer.Current;
                    // With selected false every visible region counts. With selected true only
                    // selected or focused ones count.
                    if (!(!selected || enumer.Selected || enumer.Current.Focused))
                        continue;
                    if (x > current.Location.X) x = current.Location.X;
                    // Vertical extents have TopCorrection removed, so the rectangle is in
                    // collapsed layout coordinates.
                    if (y > current.Location.Y - enumer.TopCorrection) y = current.Location.Y - enumer.TopCorrection;
                    if (cr < current.Location.X + current.Size.Width) cr = current.Location.X + current.Size.Width;
                    if (cb < current.Location.Y + current.Size.Height - enumer.TopCorrection) cb = current.Location.Y + current.Size.Height - enumer.TopCorrection;
                    // With a positive sizeLimit, the scan stops once the area so far exceeds it,
                    // returning a partial rectangle. With a limit of 10000, a 120 by 100 extent
                    // (12000) stops it.
                    if (sizeLimit > 0 && (cr - x) * (cb - y) > sizeLimit)
                        break;
                }
            }

            // When no region counted, x is still Int32.MaxValue and Rectangle.Empty is returned.
            if (x == Int32.MaxValue)
                return Rectangle.Empty;

            return new Rectangle(x, y, cr - x, cb - y);
        }

        private Point GetLeftTopOfSelected(List<Rectangle> bounds)
        {
            // X and Y are minimized independently, so the result may mix two rectangles. For
            // (10,50) and (30,20) it gives (10,20). An empty list returns Point.Empty.
            Point point = new Point(Int32.MaxValue, Int32.MaxValue);
            foreach (Rectangle rect in bounds)
            {
                if (rect.X < point.X)
                    point.X = rect.X;
                if (rect.Y < point.Y)
                    point.Y = rect.Y;
            }
            if (point == new Point(Int32.MaxValue, Int32.MaxValue))
                point = Point.Empty;
            return point;

        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Only a release that ends a tracked press of the left or right button is processed.
            // The selection is read before any state below changes it.
            if (isMouseDown && (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right))
            {
                List<RegionBase> selectedRegions = GetSelectedRegions();

                isMouseDown = false;

                // The picked-up branch is skipped for a Ctrl release that happens while
                // select2focusTimer still runs. Such a release falls through to the Ctrl toggle
                // further down.
                if ((isPickedUp && (!GlobalProfile.IsCtrlKeyPressed || select2focusTimer == null || !select2focusTimer.Enabled)))
                {
                    // A quick release on a selected region with no mouse movement cancels the drag
                    // and replays the press and release at the same point. The old outlines are
                    // then repainted in unscaled pixels.
                    if (!GlobalProfile.IsCtrlKeyPressed && select2focusTimer != null && select2focusTimer.Enabled && mouseCurrent.Equals(mouseBeforeMove))
                    {
                        select2focusTimer.Enabled = false;
                        Pointer.Hide(true);
                        isPickedUp = false;
                        OnMouseDown(new MouseEventArgs(e.Button, 1, e.X, e.Y, 0));
                        OnMouseUp(new MouseEventArgs(e.Button, 1, e.X, e.Y, 0));
                        for (int i = selectedBounds.Count - 1; i >= 0; i--)
                            Invalidate(selectedBounds[i].Left, selectedBounds[i].Top, selectedBounds[i].Right - selectedBounds[i].Left, selectedBounds[i].Bottom - selectedBounds[i].Top, false);
                    }
                    else
                    {
                        // Really move or *copy* regions.
                        var point = GetLeftTopOfSelected(selectedBounds);
                        // The regions move or copy to the top-left corner of the dragged outlines.
                        var enumer = GetRegionsEnumeratorInternal();

                        // Copy/move only selected regions or only the current one.
                        if (selectedRegions.Count > 0)
                        {
                            // With a selection, all selected regions go and the current region is
                            // cleared. Otherwise only the current region goes, by limiting the
                            // enumerator to its own index from both sides.
                            enumer.FilterNonSelected = true;
                            CopyOrMoveRegions(enumer, point);
                            CurrentRegion = null;
                        }
                        else if (HasCurrentRegion)
                        {
                            int index = GetRegionIndex(CurrentRegion);
                            enumer.FilterAllBefore = index;
                            enumer.FilterAllAfter = index;
                            CopyOrMoveRegions(enumer, point);
                        }
                    }

                    isPickedUp = false;
                }
                else if (isRectangleSelecting)
                {
                    // The band area is repainted once more so the final band disappears.
                    isRectangleSelecting = false;
                    Rectangle rc = Worksheet.NormalizeRectangle(Pointer.Center.X, mouseCurrent.X, Pointer.Center.Y, mouseCurrent.Y);
                    Invalidate(rc.Left - 2 - HorizontalOffset + CurrentContext.Offset.X, rc.Top - 2 - VerticalOffset + CurrentContext.Offset.Y, rc.Width + 5, rc.Height + 5, true);
                }
                else if (HasCurrentRegion)
                {
                    // With no selection, a ReadOnly worksheet or a Ctrl-click tries the region's
                    // link first. If LinkOpener reports success, the click is consumed and goes
                    // neither to the toggle nor to the region.
                    bool handled = true;

                    // Open link if there are no regions selected and edit is forbidden or ctrl is pressed.
                    if (selectedRegions.Count == 0 && (Status == WorksheetEditStatus.ReadOnly || GlobalProfile.IsCtrlKeyPressed))
                        handled = !LinkOpener(CurrentRegion.Link);

                    // Toggle Select/Defocus on ctrl+click.
                    if (handled && GlobalProfile.IsCtrlKeyPressed)
                    {
                        // Ctrl-click flips the region's selection, drops its focus and leaves no
                        // current region, so the next key press is not sent to it.
                        CurrentRegion.Selected = !CurrentRegion.Selected;
                        if (CurrentRegion.Focused)
                            CurrentRegion.Focused = false;
                        isPickedUp = false;
                        CurrentRegion = null;
                        Pointer.Invalidate();
                    }
                    else if (handled)
                    {
                        // A plain release goes to the region in the same local coordinates used
                        // for the press.
                        MouseEventArgs eArgs = new MouseEventArgs(e.Button, 1, mouseCurrent.X - CurrentRegion.InnerBounds.Left - 4, mouseCurrent.Y - CurrentRegion.InnerBounds.Top + CurrentContext.CollapsedHeight - 4, 0);
                        CurrentRegion.OnMouseUp(eArgs);
                    }
                }

            }
            // These resets run for every release, handled or not.
            keyHandled = false;
            mouseBeforeMove = Point.Empty;
            PageStatusManager(false);
        }

        public virtual void OnMouseWheel(Point point, int wheelDelta)
        {
            if (vScrollBar == null || hScrollBar == null) return;
            // The completion list gets the wheel first and can consume it.
            if (IntelliSense.HandleWheel(wheelDelta)) return;

            // Regions only get the wheel in Editable status and when the point is clear of the
            // scroll bar strips.
            if (Status == WorksheetEditStatus.Editable && point.X < WorksheetSize.Width - GlobalProfile.ScrollBarWidth && point.Y < WorksheetSize.Height - GlobalProfile.ScrollBarWidth)
            {
                bool success = false;
                // Now find region under point and call OnMouseWheel there only.
                var enumerator = new PagesEnumerator(this, delegate(RegionsEnumerator regions, int pageIndex, Point offset)
                {
                    if (!regions.Visible) return false;

                    // The point is turned into region-local units. The callback returns true both
                    // on a hit and when the region starts below the point (py < 0).
                    int py = AcceptScaleFactorReverse(point.Y) - regions.Current.Location.Y + VerticalOffset - offset.Y + regions.TopCorrection;
                    if (py < 0) return true;

                    int px = AcceptScaleFactorReverse(point.X) - regions.Current.Location.X + HorizontalOffset - offset.X;
                    MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 0, px - 4, py - 4, wheelDelta);
                    if (regions.Current.OnMouseWheel(e, wheelDelta))
                    {
                        success = true;
                        return true;
                    }

                    return false;
                });
                enumerator.MoveToEnd();

                if (success) return;

            }

            if (GlobalProfile.IsCtrlKeyPressed)
            {
                // Ctrl+wheel zooms in steps of 0.1, rounded to two decimals, so 1.0 becomes 1.1. A
                // step from 0.1 down to 0.0 is refused, which keeps 0.1 as the smallest zoom.
                float newScale = (float)System.Math.Round(ScaleFactor + (wheelDelta > 0 ? 0.1f : -0.1f), 2);
                if (newScale > 0)
                {
                    this.ScaleFactor = newScale;
                    LanguageNotifier.Verify();
                }
            }
            else if ((point.Y >= Height - GlobalProfile.ScrollBarWidth && point.Y <= Height) || GlobalProfile.IsShiftKeyPressed)
            {
                // Over the bottom strip, or with Shift held, the wheel scrolls horizontally. A
                // positive delta moves left by delta times SmallChange, clamped to 0 and to
                // Maximum minus the visible length in worksheet units. With delta 1, SmallChange
                // 10 and Value 5, the result is 0.
                int smallChange = wheelDelta * hScrollBar.SmallChange;
                int maxOffset = hScrollBar.Maximum - AcceptScaleFactorReverse(hScrollBar.Width);

                if ((hScrollBar.Value - smallChange) <= maxOffset && (hScrollBar.Value - smallChange) >= 0 && maxOffset >= 0) hScrollBar.Value -= smallChange;
                else if ((hScrollBar.Value - smallChange) > maxOffset && maxOffset >= 0) hScrollBar.Value = maxOffset;
                else if ((hScrollBar.Value - smallChange) < 0 || maxOffset < 0) hScrollBar.Value = 0;
            }
            else
            {
                // The same clamped scroll as above, applied to the vertical bar.
                int smallChange = wheelDelta * vScrollBar.SmallChange;
                int maxOffset = vScrollBar.Maximum - AcceptScaleFactorReverse(vScrollBar.Height);

                if ((vScrollBar.Value - smallChange) <= maxOffset && (vScrollBar.Value - smallChange) >= 0 && maxOffset >= 0) vScrollBar.Value -= smallChange;
                else if ((vScrollBar.Value - smallChange) > maxOffset && maxOffset >= 0) vScrollBar.Value = maxOffset;
                else if ((vScrollBar.Value - smallChange) < 0 || maxOffset < 0) vScrollBar.Value = 0;
            }
        }
        #endregion

        #region Paint Events

        protected override void OnPaint(PaintEventArgs e)
        {
            // While the surTimer pattern runs, it replaces all normal painting.
            if ((surTimer != null) && (surTimer.Enabled))
                sur_paint(e);
            else
            {
                Rectangle clipRect = e.ClipRectangle;
                // An empty clip draws nothing. A clip wider or taller than the worksheet area is
                // replaced by one using the worksheet size, so base painting stays out of the
                // scroll bar strips.
                if (clipRect.Width == 0 || clipRect.Height == 0)
                    return;

                if (clipRect.Right > WorksheetSize.Width)
                    e = new PaintEventArgs(e.Graphics, new Rectangle(clipRect.X, clipRect.Y, WorksheetSize.Width, clipRect.Height));

                if (clipRect.Bottom > WorksheetSize.Height)
                    e = new PaintEventArgs(e.Graphics, new Rectangle(clipRect.X, clipRect.Y, e.ClipRectangle.Width, WorksheetSize.Height));

                linesToDraw.Clear();

                // The clip is converted to worksheet units with 5 pixels of slack, so regions cut
                // by its edge are still drawn whole.
                clipRect = new Rectangle(AcceptScaleFactorReverse(clipRect.Left), AcceptScaleFactorReverse(clipRect.Top), AcceptScaleFactorReverse(clipRect.Width + 5), AcceptScaleFactorReverse(clipRect.Height + 5));

                // Enumerating with a Graphics object draws the pages inside the clip.
                PagesEnumerator enumer = new PagesEnumerator(this, clipRect, e.Graphics);
                enumer.MoveToEnd();

                // Extra lines, the band and drag outlines appear only in the primary view or a
                // focused one, so duplicated views do not show another view's gesture.
                if (IsPrimaryView || Focused)
                {
                    for (int i = 0; i < linesToDraw.Count; i++)
                        e.Graphics.DrawLine(new Pen(linesToDraw[i].color, linesToDraw[i].stroke), linesToDraw[i].x1, linesToDraw[i].y1, linesToDraw[i].x2, linesToDraw[i].y2);

                    if (isRectangleSelecting)
                    {
                        Rectangle r = Worksheet.NormalizeRectangle(Pointer.Center.X, mouseCurrent.X, Pointer.Center.Y, mouseCurrent.Y);
                        r = new Rectangle(r.Left - HorizontalOffset + CurrentContext.Offset.X, r.Top - VerticalOffset + CurrentContext.Offset.Y, r.Width, r.Height);
                        // The band is shifted into screen space and drawn one pixel smaller so its
                        // right and bottom edges fall inside the invalidated area.
                        e.Graphics.FillRectangle(selectionBrush, new Rectangle(r.Left, r.Top, r.Width - 1, r.Height - 1));
                        e.Graphics.DrawRectangle(selectionColor, new Rectangle(r.Left, r.Top, r.Width - 1, r.Height - 1));
                    }

                    if (isPickedUp)
                    {
                        for (int i = selectedBounds.Count - 1; i >= 0; i--)
                            e.Graphics.DrawRectangle(selectionColor, new Rectangle(selectedBounds[i].Left + CurrentContext.Offset.X, selectedBounds[i].Top + CurrentContext.Offset.Y, selectedBounds[i].Width - 2, selectedBounds[i].Height - 2));
                    }
                }

                base.OnPaint(e);
            }
        }
        #endregion

        #region Easter Egg

        internal void Invalidate(int x, int y, int width, int height, bool scaleValues)
        {
            // With scaling, the rectangle grows by one unit on each side before conversion to
            // pixels. (10,20,30,40) at scale 2 becomes (18,38,64,84).
            if (scaleValues)
                Invalidate(new Rectangle(AcceptScaleFactor(x - 1), AcceptScaleFactor(y - 1), AcceptScaleFactor(width + 2), AcceptScaleFactor(height + 2)));
            else
                Invalidate(new Rectangle(x, y, width, height));
        }

        private void sur_timer_Tick(object sender, EventArgs e)
        {
            // Repaints one grid-high row across the full width, moving down one grid step per tick
            // and wrapping to the top once past the bottom.
            if (sur_y > WorksheetSize.Height)
                sur_y = 0;
            Invalidate(0, sur_y, WorksheetSize.Width, gridSize, false);
            sur_y += gridSize;
        }

        Brush sur_brush;
        Brush sur_brushG;
        Brush sur_brushB;
        Brush sur_brushR;
        Brush sur_brushY;
        Random sur_random;
        int sur_y;
        private void sur_paint(PaintEventArgs e)
        {
            // The brushes and random generator are set up on the first call only.
            if (sur_random == null)
            {
                sur_brush = null;
                sur_brushG = darkGreenBrush;
                sur_brushB = blackBrush;
                sur_brushR = redBrush;
                sur_brushY = yellowBrush;
                sur_random = new Random();
            }

            // Each grid column in the clip gets a fill: fixed column and row pairs use red, the
            // block from column 2 to 10 and row 3 to 11 (minus its four corners) uses yellow, and
            // every other cell is green or black at random.
            for (int x = 0; x < WorksheetSize.Width + gridSize; x += gridSize)
            {
                if ((sur_y == gridSize * 4 && x == gridSize * 4) || (sur_y == gridSize * 4 && x == gridSize * 8) || (sur_y == gridSize * 5 && x == gridSize * 3) || (sur_y == gridSize * 5 && x == gridSize * 5) || (sur_y == gridSize * 5 && x == gridSize * 7) || (sur_y == gridSize * 5 && x == gridSize * 9) || (sur_y == gridSize * 6 && x == gridSize * 4) || (sur_y == gridSize * 6 && x == gridSize * 8) || (sur_y == gridSize * 8 && x == gridSize * 3) || (sur_y == gridSize * 8 && x == gridSize * 9) || (sur_y == gridSize * 9 && x == gridSize * 4) || (sur_y == gridSize * 9 && x == gridSize * 8) || (sur_y == gridSize * 10 && x == gridSize * 5) || (sur_y == gridSize * 10 && x == gridSize * 6) || (sur_y == gridSize * 10) && x == gridSize * 7)
                    sur_brush = sur_brushR;
                else if (!((sur_y == gridSize * 3 && (x == gridSize * 2 || x == gridSize * 10)) || (sur_y == gridSize * 11 && (x == gridSize * 2 || x == gridSize * 10)))
                        && sur_y >= gridSize * 3 && sur_y <= gridSize * 11 && x >= gridSize * 2 && x <= gridSize * 10)
                    sur_brush = sur_brushY;
                else
                {
                    if (sur_random.Next(2) == 0)
                        sur_brush = sur_brushG;
                    else
                        sur_brush = sur_brushB;
                }

                e.Graphics.FillRectangle(sur_brush, new Rectangle(x, e.ClipRectangle.Y, x + gridSize, e.ClipRectangle.Height));
            }
        }
        #endregion

        #region ScrollBars

        void ScrollBarsValueChanged(object sender, EventArgs e)
        {
            // Outside canvas mode both offsets snap to the grid, so regions always line up with
            // grid cells.
            if (PageModel.Mode != PageModelViewMode.CanvasModel)
            {
                HorizontalOffset = GlobalProfile.Grider(HorizontalOffset);
                VerticalOffset = GlobalProfile.Grider(VerticalOffset);
            }

            // Repainting and notifying happen only when an offset changed. The new values are
            // always recorded for the next comparison.
            if (xBar != HorizontalOffset || yBar != VerticalOffset)
            {
                if (Created)
                {
                    LanguageNotifier.Verify();
                    IntelliSense.ScrollChanged(HorizontalOffset, VerticalOffset);
                }
                
                Invalidate();
            }
            xBar = HorizontalOffset;
            yBar = VerticalOffset;
        }

        #endregion

        #region Selection

        public void SelectRegions(SelectionType value)
        {
            // The band is turned into page-absolute coordinates by adding the current page offset,
            // so it can be tested against regions on any page.
            Rectangle rc = Worksheet.NormalizeRectangle(Pointer.Center.X + currentContext.Offset.X, mouseCurrent.X + currentContext.Offset.X,
                                               Pointer.Center.Y + currentContext.Offset.Y, mouseCurrent.Y + currentContext.Offset.Y);
            var enumer = new PagesEnumerator(this, delegate(RegionsEnumerator regions, int pageIndex, Point offset)
            {
                // The callback always returns false, so every visible region without a RemoteOwner
                // is visited.
                if (!regions.Visible) return false;
                if (!string.IsNullOrEmpty(regions.Current.RemoteOwner)) return false;

                if (value == SelectionType.ByRectangle)
                {
                    // Overlap test between the band and the region, with the region moved by its
                    // page offset and TopCorrection.
                    bool check = rc.Left <= regions.Current.Right + offset.X && rc.Right >= regions.Current.Location.X + offset.X && rc.Top <= regions.Current.Bottom + offset.Y - regions.TopCorrection && rc.Bottom >= regions.Current.Location.Y + offset.Y - regions.TopCorrection;
                    var alreadySelected = false;
                    // Regions in the saved list end up with the opposite of check, so a Ctrl band
                    // over them deselects them. Every other region simply ends with Selected equal
                    // to check.
                    if (SelectedRegions.Count > 0)
                    {
                        for (int i = SelectedRegions.Count - 1; i >= 0; i--)
                        {
                            if (SelectedRegions[i] == regions.Current)
                            {
                                if (regions.Current.Selected == check)
                                    regions.Current.Selected = !regions.Current.Selected;
                                alreadySelected = true;
                                break;
                            }
                        }
                        if (!alreadySelected && regions.Current.Selected != check)
                        {
                            regions.Current.Selected = !regions.Current.Selected;
                        }
                    }
                    else
                    {
                        if (regions.Current.Selected != check)
                        {
                            regions.Current.Selected = !regions.Current.Selected;
                        }
                    }
                }
                else
                    if (value == SelectionType.All)
                        regions.Current.Selected = true;
                    else
                        if (value == SelectionType.None)
                            regions.Current.Selected = false;
                return false;
            });
            enumer.MoveToEnd();
            // Clearing selection also drops the saved list, so a later Ctrl band starts from
            // nothing.
            if (value == SelectionType.None)
                SelectedRegions = new List<RegionBase>();
        }

        #endregion

        #region Utilities

        internal Size WorksheetResizer(bool filterProtected)
        {
            int maxY = 0;
            int maxX = 0;
            // The full page enumeration also gives FullHeight and the page count used below.
            var enumer = new PagesEnumerator(this);
            enumer.MoveToEnd();

            if (PageModel.Mode == PageModelViewMode.CanvasModel)
            {
                // Canvas mode sizes the range from the page setup: content height plus the bottom
                // margin plus two grid steps, and page width plus the side margins.
                maxY = enumer.FullHeight + PageModel.Margins.Bottom + GlobalProfile.CanvasGridSize * 2;
                maxX = PageModel.Size.Width + PageModel.Margins.Left + PageModel.Margins.Right;
            }
            else
            {
                RegionsEnumerator innerEnumerator = GetRegionsEnumeratorInternal();
                innerEnumerator.FilterInvisible = true;
                innerEnumerator.filterProtected = filterProtected;
                while (innerEnumerator.MoveNext())
                {
                    // Other modes use the lowest visible region bottom, with TopCorrection
                    // removed, plus 5. A region with Bottom 300 and TopCorrection 20 gives 285.
                    // AreaRegion entries do not count toward the width.
                    if (innerEnumerator.Current.Bottom - innerEnumerator.TopCorrection + 5 > maxY)
                        maxY = innerEnumerator.Current.Bottom - innerEnumerator.TopCorrection + 5;
                    if (!(innerEnumerator.Current is AreaRegion) && innerEnumerator.Current.Right + 5 > maxX)
                        maxX = innerEnumerator.Current.Right + 5;
                }
            }

            // The returned size is taken here, at least 1 by 1, before the pointer and scroll room
            // additions below.
            Size result = new Size(maxX > 0 ? maxX : 1, maxY > 0 ? maxY : 1);

            if (PageModel.Mode != PageModelViewMode.CanvasModel)
            {
                // With no current region, the scroll range also covers the pointer, so it can be
                // scrolled to.
                if (!HasCurrentRegion)
                {
                    if (Pointer.Location.X > maxX)
                        maxX = Pointer.Location.X;

                    if (Pointer.Location.Y > maxY)
                        maxY = Pointer.Location.Y;
                }

                // Except in ReadOnly status, one visible bar length in worksheet units is added,
                // so the user can scroll past the last region.
                maxX += Status == WorksheetEditStatus.ReadOnly ? 0 : AcceptScaleFactorReverse(xBarWidth);
                maxY += Status == WorksheetEditStatus.ReadOnly ? 0 : AcceptScaleFactorReverse(yBarHeight);
            }

            if (Created)
            {
                DoSetXbarUpdate(maxX);
                DoSetYbarUpdate(maxY);
                UpdateScrollBarBookmarks();
            }

            // CurrentIndex after MoveToEnd is the number of pages reached.
            PagesCount = enumer.CurrentIndex;
            return result;
        }

        internal Size WorksheetResizer()
        {
            return WorksheetResizer(false);
        }

        internal void WorksheetResizer(RegionBase region)
        {
            // Grows the ranges for one region without a full walk. The maxima are only raised
            // here, never lowered.
            if (!Created) return;

            LocationContext context = GetLocationContext(region);
            // bufferHeight is the page offset plus the collapsed height, so the region's bottom is
            // measured in the layout of its own page.
            int bufferHeight = context.Offset.Y + context.CollapsedHeight;
            int toReserve = Status == WorksheetEditStatus.ReadOnly ? 0 : yBarHeight;
            int newRegionHeight = region.Location.Y + region.Size.Height - bufferHeight;

            if (yBarMax - AcceptScaleFactorReverse(toReserve) < region.Location.Y + region.Size.Height - bufferHeight + 5)
                DoSetYbarUpdate(newRegionHeight + AcceptScaleFactorReverse(toReserve) + 5);

            // AreaRegion entries do not define the width, so for them only the vertical range is
            // checked.
            if (region is AreaRegion) return; // xBar needs update only with width-defining regions.

            if (xBarMax < region.Location.X + region.Size.Width + 5)
                DoSetXbarUpdate(region.Location.X + region.Size.Width + 5);

            LanguageNotifier.Verify();
        }

        public int AcceptScaleFactor(int number)
        {
            // Rounds down, so 15 at scale 1.5 gives 22.
            return (int)System.Math.Floor(ScaleFactor * number);
        }

        public int AcceptScaleFactorReverse(int number)
        {
            // Rounds down, so 7 at scale 1.5 gives 4 (from 4.67). A round trip through both
            // methods can therefore lose a unit.
            return (int)System.Math.Floor(number / ScaleFactor);
        }
        #endregion

        #region Custom Functions

        private bool CheckPluginKeyStrokes(Keys keys, char keyChar)
        {
            // Plugin shortcuts never run while a region is current. The first enabled plugin whose
            // menu tree matches wins and sets keyHandled.
            if (HasCurrentRegion) return false;

            foreach (PluginInfo info in Worksheet.CustomRegionPlugins)
            {
                if (!info.Enabled) continue;

                var action = CheckKeystroke(keys, keyChar, ((IPluginCustomRegion)info.Plugin).GetMenuItems(SessionProfile));
                if (action != null)
                {
                    Insert(action);
                    keyHandled = true;
                    return true;
                }
            }

            return false;
        }

        private ButtonAction CheckKeystroke(Keys keys, char keyChar, IEnumerable<MenuButton> buttons)
        {
            foreach (var mButton in buttons)
            {
                // OnKeyDown passes keyChar '\0' and OnKeyPress passes Keys.None. Skipping buttons
                // whose ShortcutKey is None stops a KeyPress call from matching every button that
                // has no shortcut.
                if (  (mButton.ShortcutKey  != Keys.None   && mButton.ShortcutKey == keys)
                    ||(mButton.ShortcutKeyDisplayString.Length == 1 && mButton.ShortcutKeyDisplayString[0] == keyChar)
                   )
                    return mButton.Action;

                // Child menus are searched depth-first right after their parent, before the next
                // sibling.
                var action = CheckKeystroke(keys, keyChar, mButton.Children);
                if (action != null) return action;
            }

            return null;
        }
        #endregion

        #region Others

        private void Select2FocusTimerTick(object sender, EventArgs e)
        {
            // Turns itself off on its first tick, so the select-to-focus window lasts one
            // interval.
            select2focusTimer.Enabled = false;
        }

        private void SmartShiftTick(object sender, EventArgs e)
        {
            smartShiftTimer.Enabled = false;
        }

        protected void SetInvisibleCursor(bool resize)
        {
            if (!HasCurrentRegion) return;

            // With Ctrl held the pointer stays put. Otherwise it moves to the region's
            // grid-snapped top-left, in collapsed page coordinates.
            if (!GlobalProfile.IsCtrlKeyPressed)
                Pointer.Location = new Point(GlobalProfile.Grider(CurrentRegion.Location.X), GlobalProfile.Grider(CurrentRegion.Location.Y - CurrentContext.CollapsedHeight));

            if (resize) WorksheetResizer();
            UpdateScrollBarBookmarks();
            PageStatusManager(false);
        }

        delegate void SingleIntDelegate(int max);

        protected void DoSetXbarUpdate(int max)
        {
            // Scroll bars may be updated from another thread, so the call is sent to the UI thread
            // with Invoke. Before Created, the new maximum is dropped.
            if (InvokeRequired)
            {
                SingleIntDelegate d = DoSetXbarUpdate;
                Invoke(d, new object[] { max });
            }
            else
            {
                if (Created)
                {
                    // xBarMax is kept equal to the bar's Maximum, which
                    // WorksheetResizer(RegionBase) depends on.
                    hScrollBar.Maximum = max;
                    xBarMax = max;
                }
            }
        }

        protected void DoSetYbarUpdate(int max)
        {
            if (InvokeRequired)
            {
                SingleIntDelegate d = DoSetYbarUpdate;
                Invoke(d, new object[] { max });
            }
            else
            {
                if (Created)
                {
                    vScrollBar.Maximum = max;
                    yBarMax = max;
                }
            }
        }

        internal void ShowError(RegionEvaluable sender, bool isNew)
        {
            // Without created parts nothing happens. A call from another thread is re-sent to the
            // UI thread with Invoke.
            if (!Created) return;

            if (InvokeRequired)
            {
                CalculationErrorEventHandler d = this.ShowError;
                this.Invoke(d, new object[] { sender, isNew });
            }
            else
            {
                // The popup sits just under the region's InnerBounds, turned into screen pixels
                // with the scroll and page offsets applied.
                currentError.Location = new Point(
                    AcceptScaleFactor(sender.InnerBounds.Left + 2 - HorizontalOffset + CurrentContext.Offset.X),
                    AcceptScaleFactor(sender.InnerBounds.Bottom - 1 - VerticalOffset + CurrentContext.Offset.Y - CurrentContext.CollapsedHeight)
                );
                if (currentError.Text != sender.ErrorText)
                    currentError.Text = sender.ErrorText;

                // A new error only starts the grow animation when none is running. The full size
                // is stored and the popup starts at zero size.
                if (isNew && !errorDisplayTimer.Enabled)
                {
                    currentErrorSize = currentError.Size;
                    currentError.Size = new Size();

                    errorTimerInc = 1;
                    errorDisplayTimer.Enabled = true;
                }

                if (!currentError.Visible)
                {
                    // The caller region is recorded only when the popup becomes visible, so a
                    // later error on another region keeps the first caller while the popup stays
                    // open.
                    currentError.CallerRegion = sender;
                    currentError.Visible = true;
                }
            }
        }

        internal void HideError()
        {
            if (!Created) return;

            if (currentError.Visible)
            {
                currentError.Visible = false;
            }
        }

        // Again, replacing standard opacity mode.
        private void ErrorDisplayTimerTick(object sender, EventArgs e)
        {
            // Grows the popup in tenths of its stored size. At step 3 a 200 by 40 popup is 60 by
            // 12, and at step 10 it reaches full size before the timer stops.
            currentError.Size = new Size((int)(currentErrorSize.Width * (errorTimerInc / 10.0)), (int)(currentErrorSize.Height * (errorTimerInc / 10.0)));
            currentError.Invalidate();

            if (++errorTimerInc >= 11)
                errorDisplayTimer.Enabled = false;
        }
        #endregion
    }
}
