using System;
using System.Drawing;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// The half of the control that Worksheet fills in (the abstract members) and the parts the
    /// other half reads once Created is true: scroll bars, the error pop-up, the language hint and
    /// the timers with their Tick handlers.
    /// </summary>
    public abstract partial class WorksheetControl
    {
        protected abstract LocationContext GetLocationContext(RegionBase ctrl);
        protected abstract LocationContext GetLocationContext(Point pnt);
        protected abstract void CopyOrMoveRegions(RegionsEnumerator enumerator, Point destPnt);
        protected abstract void PageStatusManager(bool forced);
        public abstract int GetRegionIndex(RegionBase region);
        protected internal abstract RegionsEnumerator GetRegionsEnumeratorInternal();
        protected abstract void ShiftY(int vertical, int topStart);
        protected abstract bool MoveCursorAndTryFocusRegion(int xDelta, int yDelta);
        protected abstract void ScrollToRegion(RegionBase region, bool full);
        public abstract void Insert(ButtonAction action);
        public abstract void Insert(string value);
        protected abstract bool LinkOpener(string fileName);

        /// <summary>
        /// Called at the end of the constructor. Creates what the control needs once Created is
        /// true; the timer intervals are in milliseconds.
        /// </summary>
        private void CreateParts()
        {
            this.hScrollBar = new RichScrollBar();
            this.vScrollBar = new RichScrollBar();
            this.hScrollBar.ValueChanged += this.ScrollBarsValueChanged;
            this.vScrollBar.ValueChanged += this.ScrollBarsValueChanged;
            this.currentError = new ErrorControl();
            this.LanguageNotifier = new LanguageHint();

            // A click on a selected region that is released within this time focuses it.
            this.select2focusTimer = this.CreateTimer(500, this.Select2FocusTimerTick);
            // A second click at the same hidden spot within this time opens a collapsed area.
            this.smartShiftTimer = this.CreateTimer(500, this.SmartShiftTick);
            this.smartDecTimer = this.CreateTimer(500, this.SmartDecTick);
            this.surTimer = this.CreateTimer(100, this.sur_timer_Tick);
            // Ten steps of the error pop-up's grow animation.
            this.errorDisplayTimer = this.CreateTimer(25, this.ErrorDisplayTimerTick);

            this.Created = true;
        }

        /// <summary>
        /// OnPaint draws in unscaled worksheet units (it converts only the clip), so the canvas
        /// is zoomed by ScaleFactor first.
        /// </summary>
        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            canvas.Scale(this.ScaleFactor, this.ScaleFactor);
            base.OnDraw(canvas);
        }

        /// <summary>
        /// The timer elapses on a pool thread, so the tick is passed to the UI thread when there
        /// is one.
        /// </summary>
        private Timer CreateTimer(double interval, TickEventHandler tick)
        {
            var timer = new Timer { Interval = interval };
            timer.Raise += delegate(object sender, EventArgs e)
            {
                if (this.InvokeRequired)
                    this.Invoke(tick, new object[] { sender, e });
                else
                    tick(sender, e);
            };
            return timer;
        }
    }
}
