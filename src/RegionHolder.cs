/*
 * Wraps a canvas region of type T together with a MathRegion that sits directly below it, so one
 * document region shows both. The holder adds both children to its Regions, listens to their
 * focus, resize, evaluation and line-drawing events, and passes most editing properties (terms,
 * colours, errors, dependences) on to the math part. Mouse input is hit-tested against each
 * child's rectangle and handed on in that child's own coordinates. Dragging one of three grips on
 * the canvas edge resizes the canvas, after which the math part is moved and the holder's own size
 * is worked out again. Releasing the drag records a "size" history step.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// T must have a public constructor that takes a single SessionProfile, because the main
    /// constructor creates the canvas through Activator.CreateInstance with that one argument.
    /// </summary>
    public abstract class RegionHolder<T> : RegionEvaluable, IRegionWithEditableText, IRegionWithInputData, IRegionWithTooltip where T : RegionEvaluable
    {
        /// <summary>
        /// Black pen used to draw the border around the canvas in OnPaint.
        /// </summary>
        private TalviMex.Manager.Pen penBlack;
        /// <summary>
        /// Last pointer position, in the coordinates of the child it was over; OnMouseMove only
        /// acts when the new event differs from it.
        /// </summary>
        private Point lastMouseCoordinates;

        /// <summary>
        /// Drag state for resizing: set in OnMouseDown when a grip is hit, read in OnMouseMove,
        /// cleared in OnMouseUp.
        /// </summary>
        private bool sizeChanging;
        /// <summary>
        /// Pointer position at the start of the current resize step; SetSize moves it to each new
        /// point, so every move adds only the change since the last event.
        /// </summary>
        private Point sizeStart;
        private SizeChangeDirection sizeDirection;
        /// <summary>
        /// Lets CheckEvaluability treat its first call differently from later ones.
        /// </summary>
        private bool firstEvaluationCheck = true;
        /// <summary>
        /// Whether the math part is shown; when false it is not painted and only a 6 pixel strip is
        /// reserved below the canvas.
        /// </summary>
        private bool inputDataVisibility;

        public Size MinimumSize { get; set; }

        public override Term[] Terms
        {
            // With no math part the holder reports an empty array rather than null.
            get { return math != null ? math.Terms : new Term[0]; }
            set 
            { 
                if(math != null)
                {
                    math.Terms = value;
                }
                // The value is also kept in the base field, so it survives even when there is no
                // math part to hold it.
                terms = value;
            }
        }

        public override Size BaseSize
        {
            // Canvas size plus a 10 pixel width and 8 pixel height margin; FromXml takes the same
            // margin off again.
            get { return new Size(canv.Size.Width + 10, canv.Size.Height + 8); }
        }

        public override Size Size
        {
            get
            {
                return base.Size;
            }
            set
            {
                base.Size = value;
                // The canvas is redrawn so it picks up the new bounds.
                canv.Invalidate();
            }
        }

        public override int[] CurrentTermIndexes
        {
            get
            {
                return math.CurrentTermIndexes;
            }
            set
            {
                if (math == null)
                    return;
                math.CurrentTermIndexes = value;
            }
        }

        public override int[] SelectedTermsIndexes
        {
            get
            {
                return math.SelectedTermsIndexes;
            }
            set
            {
                if (math == null)
                    return;
                math.SelectedTermsIndexes = value;
            }
        }

        public override string ErrorText
        {
            get
            {
                return base.ErrorText;
            }
            set
            {
                // Only a clear (null or empty) is passed down to the math part; a non-empty error
                // is stored on the holder alone.
                if ((string.IsNullOrEmpty(value)) && math != null)
                {
                    math.ErrorText = value;
                }
                base.ErrorText = value;
            }
        }

        public override System.Drawing.Color TextColor
        {
            get
            {
                return base.TextColor;
            }
            set
            {
                if (math != null)
                {
                    math.TextColor = value;
                }
                base.TextColor = value;
            }
        }

        public override System.Drawing.Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                if (math != null)
                {
                    math.BackColor = value;
                }
                base.BackColor = value;
            }
        }

        public override int FontHeight
        {
            get
            {
                return base.FontHeight;
            }
            set
            {
                if (math != null)
                {
                    math.FontHeight = value;
                }
                base.FontHeight = value;
            }
        }

        public override bool Focused
        {
            get
            {
                return base.Focused;
            }
            set
            {
                // Losing focus takes it away from both children.
                if(!value)
                {
                    math.Focused = value;
                    canv.Focused = value;
                }
                else if (Description == null || !Description.Focused)
                {
                    // A child is given focus only when nothing in the holder has it yet; the math
                    // part is preferred while it is visible, otherwise the canvas.
                    if (!math.Focused && !canv.Focused && !Focused)
                    {
                        if (inputDataVisibility)
                        {
                            math.Focused = value;
                        }
                        else
                        {
                            canv.Focused = value;
                        }
                    }
                }
                // The repaint happens only on a real change, which also stops a loop when
                // child_FocusChanged sets Focused again.
                if (base.Focused != value)
                {
                    base.Focused = value;
                    Invalidate();
                }
            }
        }

        public override List<AssemblyInfo> Dependences
        {
            get { return math != null ? math.Dependences : new List<AssemblyInfo>(); }
            set 
            {
                if(math != null)
                {
                    math.Dependences = value;
                }
            }
        }

        public override int ErrorTerm
        {
            get
            {
                return math != null ? math.ErrorTerm : 0;
            }
            set
            {
                if (math != null)
                {
                    math.ErrorTerm = value;
                }
            }
        }

        public override Rectangle CurrentCursorLocation
        {
            get
            {
                // While the math part is visible and focused, its cursor is moved into holder
                // coordinates. The math part sits at X 0 and 3 pixels under the canvas, so only Y
                // moves. Example: canvas at (1,1), 50 high, gives Bottom 51; a math cursor at Y 5
                // becomes 5 + 51 + 3 = 59.
                if (InputDataVisibility && math.Focused)
                {
                    Rectangle mathcursor = math.CurrentCursorLocation;
                    if(mathcursor != Rectangle.Empty)
                        return new Rectangle
                            (
                                new Point(mathcursor.Location.X, mathcursor.Location.Y + canv.Bottom + 3), 
                                mathcursor.Size
                            );
                }
                return base.CurrentCursorLocation;
            }
        }

        public override int Middle
        {
            // Vertical centre of the canvas, for example 1 + 50 / 2 = 26 for a canvas at Y 1 that
            // is 50 high.
            get { return canv.Location.Y + canv.Size.Height / 2; }
        }

        /// <summary>
        /// Area whose edges carry the three resize grips; GetCursorType, OnMouseDown and OnPaint
        /// all measure the grips from it. By default it is the canvas rectangle.
        /// </summary>
        protected virtual Rectangle ResizeBounds
        {
            get
            {
                return new Rectangle(canv.Location.X, canv.Location.Y, canv.Size.Width, canv.Size.Height);
            }
        }

        /// <summary>
        /// When true, RequestEvaluation turns canvas-driven requests into immediate ones under
        /// auto-evaluation; Init sets it to true.
        /// </summary>
        protected bool ImmediateEvaluationOnCanvasRequest { get; set; }

        protected MathRegion math { get; private set; }

        protected T canv { get; private set; }

        public RegionHolder(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            // The canvas can never be dragged smaller than this, as SetSize clamps to it.
            MinimumSize = new Size(15, 15);
            inputDataVisibility = true;
            math = new MathRegion(sessionProfile);
            canv = Activator.CreateInstance(typeof(T), new object[] { sessionProfile }) as T;
            canv.Border = true;

            Init();
        }

        /// <summary>
        /// Copies clone both children, and Init then adds the clones and subscribes to their
        /// events, so the copy does not listen to the source's children.
        /// </summary>
        public RegionHolder(RegionHolder<T> value)
            : base(value)
        {
            MinimumSize = value.MinimumSize;
            this.inputDataVisibility = value.inputDataVisibility;
            math = (MathRegion)value.math.Clone();
            canv = (T)value.canv.Clone();

            Init();
        }

        private void Init()
        {
            // Both children are added as child regions and get the holder's event handlers; both
            // constructors must call this after math and canv are set.
            Regions.Add(math);
            math.IsChildRegion = true;
            Regions.Add(canv);
            canv.IsChildRegion = true;

            ImmediateEvaluationOnCanvasRequest = true;
            sizeDirection = SizeChangeDirection.Both;
            sizeStart = new Point(0, 0);
            sizeChanging = false;
            penBlack = new TalviMex.Manager.Pen(System.Drawing.Color.Black);
            lastMouseCoordinates = new Point(0, 0);

            // The canvas starts one pixel in from the corner so the border drawn in OnPaint fits
            // around it.
            canv.Location = new Point(1, 1);
            canv.DrawCustomLine += new NeedToDrawCustomLineEventHandler(canv_drawCustomLine);
            canv.EvaluationRequest += new EvaluateActionEventHandler(child_EvaluationRequest);
            canv.FocusChanged += new RegionEventHandler(child_FocusChanged);
            canv.Resized += new RegionEventHandler(canv_ResizeOccured);
            // The math part is placed 3 pixels under the canvas; ResizeInternal repeats this
            // whenever the canvas changes size.
            math.Location = new Point(0, canv.Location.Y + canv.Size.Height + 3);
            math.FocusChanged += new RegionEventHandler(child_FocusChanged);
            math.EvaluationRequest += new EvaluateActionEventHandler(child_EvaluationRequest);
            math.Resized += new RegionEventHandler(math_OnResize);
            math.EvaluationStateChanged += new RegionEvaluationStateEventHandler(math_SetEvaluationState);
            math.AvailableTermsListShow += new RegionEventHandler(ShowDynamicAssistance);
            math.DrawCustomLine += new NeedToDrawCustomLineEventHandler(math_drawCustomLine);
        }

        private void canv_ResizeOccured(RegionBase sender)
        {
            ResizeInternal();
        }
        private void ShowDynamicAssistance(RegionBase sender)
        {
            ShowAvailableTermsList();
        }
        /// <summary>
        /// A child gaining focus focuses the holder as well. Whichever child raised the event, the
        /// other one is then unfocused, so both never hold focus together.
        /// </summary>
        private void child_FocusChanged(RegionBase sender)
        {
            if (sender.Focused)
            {
                Focused = sender.Focused;
            }
            if (sender == math)
                canv.Focused = false;
            if (sender == canv)
                math.Focused = false;
        }
        
        public T GetCanvas()
        {
            return canv;
        }

        private void canv_drawCustomLine(PaintEventArgs e, TalviMex.Manager.Pen pen, int x1, int y1, int x2, int y2)
        {
            e.Graphics.DrawLine(pen, x1, y1, x2, y2);
        }
        void math_drawCustomLine(PaintEventArgs e, TalviMex.Manager.Pen pen, int x1, int y1, int x2, int y2)
        {
            // Lines from the math part are shifted back by the clip origin and handed to
            // CustomLineDrawing, while canvas lines are drawn straight onto the graphics.
            CustomLineDrawing(e, pen, x1 - e.ClipRectangle.X, y1 - e.ClipRectangle.Y, x2 - e.ClipRectangle.X, y2 - e.ClipRectangle.Y);
        }
        void math_SetEvaluationState(RegionBase sender, bool state)
        {
            SetEvaluationState(state);
        }

        private void ResizeInternal()
        {
            // Keeps the math part 3 pixels below the canvas's current bottom edge; call it after
            // any canvas size change and before SetSize().
            math.Location = new Point(0, canv.Location.Y + canv.Size.Height + 3);

        }

        public override RegionEvaluable GetcurrentTermsContainer()
        {
            return math;
        }

        /// <summary>
        /// Children lay themselves out first, then math_OnResize works out the holder size from
        /// their new sizes, then the base runs.
        /// </summary>
        public override void PrePainter()
        {
            if (math != null)
            {
                math.PrePainter();
            }
            if (canv != null)
            {
                canv.PrePainter();
            }
            math_OnResize(this);

            base.PrePainter();
        }

        private void SetSize()
        {
            // Width is the canvas plus 10, or the math width if that is wider and shown; height
            // runs to the bottom of the math part, or 6 pixels past its top when hidden. Example:
            // canvas 100x50 at (1,1) puts math at Y 54; a visible 80x20 math part gives 110x74, a
            // hidden one 110x60.
            Size = new Size(
                System.Math.Max(canv.Size.Width + 10, inputDataVisibility ? math.Size.Width : 0),
                math.Location.Y + (inputDataVisibility ? math.Size.Height : 6)
                );
        }

        void math_OnResize(RegionBase sender)
        {
            SetSize();
            Resize();
        }

        void child_EvaluationRequest(RegionEvaluable sender, bool immediate)
        {
            RequestEvaluation(immediate);
        }

        public override void OnCommandSend(string value)
        {
            // The base always sees the command first, including the evaluation commands.
            base.OnCommandSend(value);

            // "=" and "==" are not typed into any child; they ask for an immediate evaluation and
            // nothing else happens.
            if (value == "=" || value == "==")
            {
                RequestEvaluation(true);
                return;
            }
            if (math.Focused)
            {
                math.OnCommandSend(value);
            }
            else if (canv.Focused)
            {
                canv.OnCommandSend(value);
            }
            // After editing, the layout is refreshed and, unless the region is up to date, the
            // math part's error text is copied to the holder.
            ResizeInternal();
            if (!InDate)
            {
                ErrorText = math.ErrorText;
            }
            Invalidate();
        }

        public override CursorType GetCursorType(TalviMex.Manager.MouseEventArgs e)
        {

            // Strict comparisons, so a point exactly on the canvas edge counts as outside it.
            if (e.X > canv.Location.X)
            {
                if (e.X < canv.Location.X + canv.Size.Width)
                {
                    if (e.Y > canv.Location.Y)
                    {
                        if (e.Y < canv.Location.Y + canv.Size.Height)
                        {
                            Rectangle r;
                            if (!FixedLayout)
                            {
                                // Bottom-right grip: an 8 pixel square (scaled by
                                // ScreenFactorAccept) in the corner of ResizeBounds; it is tested
                                // first, so it wins where grips overlap.
                                r = new Rectangle(
                                ResizeBounds.Right - GlobalProfile.ScreenFactorAccept(8),
                                ResizeBounds.Bottom - GlobalProfile.ScreenFactorAccept(8),
                                GlobalProfile.ScreenFactorAccept(8),
                                GlobalProfile.ScreenFactorAccept(8)
                            );
                                if (r.Contains(e.Location))
                                {
                                    return CursorType.SizeNWSE;
                                }
                            }

                            if (!FixedLayout)
                            {
                                // Bottom-middle grip: an 8 pixel square centred on the bottom
                                // edge, 4 pixels either side of the midpoint.
                                r = new Rectangle
                            (
                                ResizeBounds.X + ResizeBounds.Width / 2 - GlobalProfile.ScreenFactorAccept(4),
                                ResizeBounds.Bottom - GlobalProfile.ScreenFactorAccept(8),
                                GlobalProfile.ScreenFactorAccept(8),
                                GlobalProfile.ScreenFactorAccept(8)
                            );
                                if (r.Contains(e.Location))
                                {
                                    return CursorType.SizeV;
                                }
                            }

                            if (!FixedLayout)
                            {
                                // Right-middle grip: an 8 pixel square centred on the right edge.
                                r = new Rectangle
                            (
                                ResizeBounds.Right - GlobalProfile.ScreenFactorAccept(8),
                                ResizeBounds.Y + ResizeBounds.Height / 2 - GlobalProfile.ScreenFactorAccept(4),
                                GlobalProfile.ScreenFactorAccept(8),
                                GlobalProfile.ScreenFactorAccept(8)
                            );
                                if (r.Contains(e.Location))
                                {
                                    return CursorType.SizeH;
                                }
                            }
                            // Outside the grips the canvas decides the cursor, from a point
                            // relative to its own origin.
                            return canv.GetCursorType(new TalviMex.Manager.MouseEventArgs(e.Button, 1, e.X - canv.Location.X, e.Y - canv.Location.Y, 0));
                        }
                    }
                }
            }
            if (e.X > math.Location.X)
            {
                if (e.X < math.Location.X + math.Size.Width)
                {
                    if (e.Y > math.Location.Y)
                    {
                        if (e.Y < math.Location.Y + math.Size.Height)
                        {
                            // The pointer is also recorded in math coordinates here.
                            lastMouseCoordinates = new Point(e.X - math.Location.X, e.Y - math.Location.Y);
                            return math.GetCursorType(new TalviMex.Manager.MouseEventArgs(e.Button, 1, lastMouseCoordinates.X, lastMouseCoordinates.Y, 0));
                        }
                    }
                }
            }
            return base.GetCursorType(e);
        }

        public override void OnMouseDown(TalviMex.Manager.MouseEventArgs e)
        {
            // Clicks are ignored while the region is being evaluated.
            if (InEvaluation)
                return;
            if (e.X > canv.Location.X && e.X < canv.Location.X + canv.Size.Width
                && e.Y > canv.Location.Y && e.Y < canv.Location.Y + canv.Size.Height)
            {
                canv.Focused = true;
                math.Focused = false;

                Rectangle r;
                // These grip tests match GetCursorType, so the cursor shown is the resize that
                // starts. A grip hit begins a drag and returns early, so neither the canvas nor
                // base.OnMouseDown sees that click.
                if (!FixedLayout)
                {
                    r = new Rectangle
                    (
                        ResizeBounds.Right - GlobalProfile.ScreenFactorAccept(8),
                        ResizeBounds.Bottom - GlobalProfile.ScreenFactorAccept(8),
                        GlobalProfile.ScreenFactorAccept(8),
                        GlobalProfile.ScreenFactorAccept(8)
                    );
                    if (r.Contains(e.Location))
                    {
                        sizeChanging = true;
                        sizeStart = new Point(e.X, e.Y);
                        sizeDirection = SizeChangeDirection.Both;
                        return;
                    }
                }

                if (!FixedLayout)
                {
                    r = new Rectangle
                    (
                        ResizeBounds.X + ResizeBounds.Width / 2 - GlobalProfile.ScreenFactorAccept(4),
                        ResizeBounds.Bottom - GlobalProfile.ScreenFactorAccept(8),
                        GlobalProfile.ScreenFactorAccept(8),
                        GlobalProfile.ScreenFactorAccept(8)
                    );
                    if (r.Contains(e.Location))
                    {
                        sizeChanging = true;
                        sizeStart = new Point(e.X, e.Y);
                        sizeDirection = SizeChangeDirection.Vertical;
                        return;
                    }
                }

                if (!FixedLayout)
                {
                    r = new Rectangle
                    (
                        ResizeBounds.Right - GlobalProfile.ScreenFactorAccept(8),
                        ResizeBounds.Y + ResizeBounds.Height / 2 - GlobalProfile.ScreenFactorAccept(4),
                        GlobalProfile.ScreenFactorAccept(8),
                        GlobalProfile.ScreenFactorAccept(8)
                    );
                    if (r.Contains(e.Location))
                    {
                        sizeChanging = true;
                        sizeStart = new Point(e.X, e.Y);
                        sizeDirection = SizeChangeDirection.Horizontal;
                        return;
                    }
                }

                // A plain click on the canvas is passed on in canvas coordinates.
                lastMouseCoordinates = new Point(e.X - canv.Location.X, e.Y - canv.Location.Y);
                if (!InEvaluation)
                {
                    canv.OnMouseDown(new TalviMex.Manager.MouseEventArgs(e.Button, 1, lastMouseCoordinates.X, lastMouseCoordinates.Y, 0));
                }
            }
            else if (e.X > math.Location.X && e.X < math.Location.X + math.Size.Width
                && e.Y > math.Location.Y && e.Y < math.Location.Y + math.Size.Height)
            {
                lastMouseCoordinates = new Point(e.X - math.Location.X, e.Y - math.Location.Y);
                math.Focused = true;
                math.OnMouseDown(new TalviMex.Manager.MouseEventArgs(e.Button, 1, lastMouseCoordinates.X, lastMouseCoordinates.Y, 0));
            }
            else
            {
                // A click on neither child clears the math part's current term position by setting
                // both indexes to -1.
                math.CurrentTermIndexes = new int[] { -1, -1 };
            }
            base.OnMouseDown(e);
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            if (InEvaluation)
                return;
            // Nothing happens unless the position differs from lastMouseCoordinates.
            if ((e.X != lastMouseCoordinates.X) || (e.Y != lastMouseCoordinates.Y))
            {
                if (sizeChanging)
                {
                    Size tempSize = new Size();
                    if (sizeDirection == SizeChangeDirection.Both)
                    {
                        // The canvas grows by how far the pointer moved since sizeStart. Example:
                        // canvas 100x50, sizeStart (90,40), pointer at (95,43) gives 105x53 for
                        // Both, 100x53 for Vertical and 105x50 for Horizontal.
                        tempSize = new Size(canv.Size.Width + (e.X - sizeStart.X), canv.Size.Height + (e.Y - sizeStart.Y));
                    }
                    else if (sizeDirection == SizeChangeDirection.Vertical)
                    {
                        tempSize = new Size(canv.Size.Width, canv.Size.Height + (e.Y - sizeStart.Y));
                    }
                    else if (sizeDirection == SizeChangeDirection.Horizontal)
                    {
                        tempSize = new Size(canv.Size.Width + (e.X - sizeStart.X), canv.Size.Height);
                    }
                    SetSize(tempSize, e);
                    Invalidate();
                }
                else if (canv.Focused)
                {
                    var parsedMouseEvent = new MouseEventArgs(e.Button, 1, e.X - canv.Location.X, e.Y - canv.Location.Y, 0);
                    canv.OnMouseMove(parsedMouseEvent);
                }
                else if (math.Focused)
                {
                    var parsedMouseEvent = new MouseEventArgs(e.Button, 1, e.X - math.Location.X, e.Y - math.Location.Y, 0);
                    math.OnMouseMove(parsedMouseEvent);
                }
                // In a web application, moving the pointer also asks for evaluation while the
                // canvas is not up to date.
                if (!canv.InDate && GlobalProfile.IsWebApplication)
                {
                    RequestEvaluation();
                }
            }
            base.OnMouseMove(e);
        }

        public void SetSize(Size tempSize, MouseEventArgs e = null)
        {
            // Each side is clamped to MinimumSize on its own, so a request of 10x40 with the
            // default minimum becomes 15x40.
            canv.Size = new Size(tempSize.Width >= MinimumSize.Width ? tempSize.Width : MinimumSize.Width, tempSize.Height >= MinimumSize.Height ? tempSize.Height : MinimumSize.Height);
            // A drag passes its event so the next move is measured from here; calls without an
            // event, such as history undo, leave sizeStart alone.
            if (e != null)
                sizeStart = new Point(e.X, e.Y);
            // Subclasses are told about the new size before the math part is moved and the holder
            // resized.
            OnSizeChanged(e);
            ResizeInternal();
            math_OnResize(this);
        }

        public override void OnMouseUp(TalviMex.Manager.MouseEventArgs e)
        {
            if (sizeChanging)
            {
                // The finished drag is saved as a single history step, not one per move.
                CreateHistoryStep("size");
                sizeChanging = false;
                sizeDirection = SizeChangeDirection.None;
            }
            else if (canv.Focused)
            {
                canv.OnMouseUp(new TalviMex.Manager.MouseEventArgs(e.Button, 1, e.X - canv.Location.X, e.Y - canv.Location.Y, 0));
            }
            else if (math.Focused)
            {
                math.OnMouseUp(new TalviMex.Manager.MouseEventArgs(e.Button, 1, e.X - math.Location.X, e.Y - math.Location.Y, 0));
            }
            // After any release, an evaluation is asked for if the canvas is not up to date.
            if (!canv.InDate)
            {
                RequestEvaluation();
            }
            base.OnMouseUp(e);
        }

        public override bool OnMouseWheel(TalviMex.Manager.MouseEventArgs e, int delta)
        {
            // The wheel goes to the canvas only when the holder is focused and the pointer is
            // inside the canvas; anything else goes to the base.
            if (Focused)
            {
                if (e.X > canv.Location.X)
                {
                    if (e.X < canv.Location.X + canv.Size.Width)
                    {
                        if (e.Y > canv.Location.Y)
                        {
                            if (e.Y < canv.Location.Y + canv.Size.Height)
                            {
                                // During evaluation the wheel is still reported as handled, but
                                // nothing is done with it.
                                if (InEvaluation)
                                    return true;
                                canv.OnMouseWheel(e, delta);
                                OnMouseWheelAction(e, delta);
                                return true;
                            }
                        }
                    }
                }
            }
            return base.OnMouseWheel(e, delta);
        }

        /// <summary>
        /// Hook for subclasses, called by SetSize after the canvas size changes; the event is null
        /// when no pointer drove the resize.
        /// </summary>
        protected virtual void OnSizeChanged(MouseEventArgs e)
        {
        }
        /// <summary>
        /// Hook for subclasses, called after the canvas has handled a wheel event over it.
        /// </summary>
        protected virtual void OnMouseWheelAction(MouseEventArgs e, int delta)
        {
        }

        public override void OnPaint(TalviMex.Manager.PaintEventArgs e)
        {
            base.OnPaint(e);
            if (inputDataVisibility)
            {
                // The math part is painted at its offset within the holder, with a rectangle 8
                // pixels narrower and shorter than the part itself.
                math.OnPaint(new TalviMex.Manager.PaintEventArgs(e.Graphics, new Rectangle(e.ClipRectangle.X + math.Location.X, e.ClipRectangle.Y + math.Location.Y, math.Size.Width - 8, math.Size.Height - 8)));
            }
            {
                // Painting the canvas is clipped to where the current clip and the canvas bounds
                // overlap, so it cannot draw outside its box; the old clip is put back afterwards.
                TalviMex.Manager.ClipRegion original_clip = e.Graphics.Clip;

                Rectangle visibleBounds = Rectangle.Intersect(
                    new Rectangle(e.Graphics.ClipBounds.Left, e.Graphics.ClipBounds.Top, e.Graphics.ClipBounds.Width, e.Graphics.ClipBounds.Height),
                    new Rectangle(e.ClipRectangle.X + canv.Location.X, e.ClipRectangle.Y + canv.Location.Y, canv.Size.Width, canv.Size.Height));

                e.Graphics.Clip = new TalviMex.Manager.ClipRegion(visibleBounds);

                canv.OnPaint(new TalviMex.Manager.PaintEventArgs(e.Graphics, new Rectangle(e.ClipRectangle.X + canv.Location.X, e.ClipRectangle.Y + canv.Location.Y, canv.Size.Width, canv.Size.Height)));

                e.Graphics.Clip = original_clip;
            }
            if (canv.Border)
            {
                // The border is one pixel larger than the canvas on each side and starts at the
                // holder origin, enclosing the canvas placed at (1,1).
                e.Graphics.DrawRectangle(penBlack, e.ClipRectangle.X, e.ClipRectangle.Y, canv.Size.Width + 1, canv.Size.Height + 1);
            }
            // The three grips are drawn only when resizing is allowed, the holder is focused and
            // the platform is not Android; each is a 6 pixel square placed where the mouse tests
            // look for it.
            if(!FixedLayout && Focused && TalviMex.Manager.GlobalProfile.Platform != TalviMex.Manager.PlatformType.Android)
            {
                e.Graphics.FillRectangle(brush[0], e.ClipRectangle.X + ResizeBounds.Right - GlobalProfile.ScreenFactorAccept(5), e.ClipRectangle.Y + ResizeBounds.Bottom - GlobalProfile.ScreenFactorAccept(5), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
                e.Graphics.FillRectangle(brush[0], e.ClipRectangle.X + ResizeBounds.Right - GlobalProfile.ScreenFactorAccept(5), e.ClipRectangle.Y + ResizeBounds.Y + ResizeBounds.Height / 2 - GlobalProfile.ScreenFactorAccept(3), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
                e.Graphics.FillRectangle(brush[0], e.ClipRectangle.X + ResizeBounds.X + ResizeBounds.Width / 2 - GlobalProfile.ScreenFactorAccept(3), e.ClipRectangle.Y + ResizeBounds.Bottom - GlobalProfile.ScreenFactorAccept(5), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
            }
        }

        public override string ToString()
        {
            // The text of the math terms is used when there are any, otherwise the base text.
            if (math.Terms != null && math.Terms.Length > 0)
            {
                return TermsConverter.ToString(math.Terms);
            }
            else
            {
                return base.ToString();
            }
        }

        public override void RequestEvaluation(bool immediate = false)
        {
            // Under auto-evaluation, a request raised while the canvas has focus is made
            // immediate, so canvas changes show at once.
            if (ImmediateEvaluationOnCanvasRequest && Parent != null && Parent.Params.AutoEvaluation && !immediate && canv != null && canv.Focused)
            {
                immediate = true;
            }
            base.RequestEvaluation(immediate);
        }

        public override void OnEvaluation(Store store)
        {
            // The math part is laid out and redrawn again only when the store's graph differs from
            // the one it last saw; the canvas is redrawn on every evaluation.
            if (store.IsGraphChanged(math.lastStore))
            {
                math.lastStore = store;
                math.PrePainter();
                math.Invalidate();
            }
            canv.Invalidate();
        }
        
        #region File IO
        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
            base.ToXml(writer, parsingContext);
        }

        public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
            // The canvas size is taken from InnerBounds minus the margin BaseSize adds, for
            // example 110x58 gives a 100x50 canvas; layout is then redone before the base reads
            // the XML.
            canv.Size = new Size(InnerBounds.Width - 10, InnerBounds.Height - 8);
            ResizeInternal();
            SetSize();
            base.FromXml(reader, parsingContext);
        }
        #endregion

        public override bool Copy(IClipboardManager clipboard)
        {
            // The math part gets the first chance to copy or paste; the base is used only when the
            // math part reports that it did nothing.
            return math.Copy(clipboard) || base.Copy(clipboard);
        }

        public override bool Paste(IClipboardManager clipboard)
        {
            return math.Paste(clipboard) || base.Paste(clipboard);
        }

        public override RegionSelectionStatus GetSelectionStatus()
        {
            return math.GetSelectionStatus();
        }

        public override bool CheckEvaluability()
        {
            // A non-empty math part is always evaluable. On the very first check an empty one is
            // not; on later checks the base decides.
            var firstCheck = firstEvaluationCheck;
            firstEvaluationCheck = false;
            if (!math.IsEmpty())
                return true;
            else if (firstCheck)
                return false;
            else
                return base.CheckEvaluability();
        }

        public override bool IsEmpty()
        {
            if (math == null || canv == null)
                return true;
            // The holder is empty only when both children are empty.
            return math.IsEmpty() && canv.IsEmpty();
        }

        bool IRegionWithEditableText.TryGetPreviousChar(out char letter)
        {
            return ((IRegionWithEditableText)math).TryGetPreviousChar(out letter);
        }

        bool IRegionWithEditableText.SetPreviousChar(char letter)
        {
            return ((IRegionWithEditableText)math).SetPreviousChar(letter);
        }

        public bool InputDataVisibility
        {
            get
            {
                return inputDataVisibility;
            }
            set
            {
                // Changing visibility resizes the holder at once, because SetSize() counts the
                // math part only when it is shown.
                if(inputDataVisibility != value)
                {
                    inputDataVisibility = value;
                    math_OnResize(this);
                }
            }
        }

        bool IRegionWithTooltip.TryGetTooltip(out Android.Graphics.Bitmap bmp)
        {
            return math.TryGetTooltip(out bmp);
        }

        public override HistoryStepBase GetHistoryStep()
        {
            return new HistoryStepRegionHolder(this);
        }
        /// <summary>
        /// History step that also stores the canvas size, so undo and redo can restore a resize.
        /// </summary>
        private class HistoryStepRegionHolder : HistoryStepEvaluable
        {
            public Size Size;

            public HistoryStepRegionHolder(RegionHolder<T> region)
                :base(region)
            {
                Size = region.GetCanvas().Size;
            }

            public override void Apply(RegionBase region)
            {
                if (region is RegionHolder<T>)
                {
                    var reg = region as RegionHolder<T>;
                    // The region is resized and evaluated again only when its canvas size differs
                    // from the stored one; the base state is applied in every case.
                    if(reg.GetCanvas().Size != Size)
                    {
                        reg.SetSize(Size);
                        reg.RequestEvaluation();
                    }
                }
                base.Apply(region);
            }

            public override bool Equals(object obj)
            {
                var other = obj as HistoryStepRegionHolder;
                // Steps with different canvas sizes are never equal; with equal sizes the base
                // comparison decides.
                if (other == null || other.Size != Size)
                {
                    return false;
                }
                return base.Equals(obj);
            }

            /// <summary>
            /// Using only the base hash stays consistent with Equals, since equal steps are also
            /// equal under the base comparison.
            /// </summary>
            public override int GetHashCode() { return base.GetHashCode(); }
        }

        /// <summary>
        /// Direction of a resize drag; None is set once a drag ends.
        /// </summary>
        private enum SizeChangeDirection
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Both = 3,
        }
    }
}
