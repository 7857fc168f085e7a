/*
 * Abstract worksheet region that holds a sequence of terms, tracks whether its result is current,
 * being evaluated or in error, and optionally shows a floating description region above it or to
 * its left or right. Subclasses do the actual evaluation in OnEvaluation. RequestEvaluation marks
 * the region and its evaluable children out of date and raises EvaluationRequest.
 * SetEvaluationState and InEvaluation then drive the status frames drawn in OnPaint. The
 * description is created lazily from the worksheet. Size, InnerBounds, IsPointInRegion, the mouse
 * handlers and OnPaint all share realSize and the Middle values to place that description beside
 * the content. WriteMath serializes the terms to XML as input, contract and result parts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

using TalviMex.Manager;
using Brush = TalviMex.Manager.Brush;
using Pen = TalviMex.Manager.Pen;
using Font = TalviMex.Manager.Font;
using FontFamily = TalviMex.Manager.FontFamily;
using FontStyle = TalviMex.Manager.FontStyle;
using SolidBrush = TalviMex.Manager.SolidBrush;
using TalviMex.Math;
using Drawing = System.Drawing;

namespace TalviMex.Control
{
    /// <summary>
    /// Holds evaluation status, the description layout and the term array shared by every concrete
    /// evaluable region.
    /// </summary>
    public abstract class RegionEvaluable : RegionBase
    {
        #region Private members

        /// <summary>
        /// Mouse location where a description drag began in OnMouseDown; OnMouseMove compares the
        /// new X against it to choose Left or Right.
        /// </summary>
        private Point startPnt = Point.Empty;
        /// <summary>
        /// This region's own in-date flag; the InDate getter also requires every evaluable child to
        /// be in date.
        /// </summary>
        private bool inDate;
        /// <summary>
        /// Set only once the timer has fired, or through the InEvaluation setter; OnPaint draws the
        /// green frame from this field, not from the timer.
        /// </summary>
        private bool inEvaluation;
        /// <summary>
        /// When false, CheckEvaluability fails and OnPaint draws a small black square marker unless
        /// the layout is fixed.
        /// </summary>
        internal bool evaluable;
        internal bool layoutInitiated;
        /// <summary>
        /// Written by WriteMath as the lowercase "action" attribute of the result element.
        /// </summary>
        internal OptimizationType optimization;
        /// <summary>
        /// Delays showing the in-evaluation frame so that short evaluations finish without ever
        /// drawing it.
        /// </summary>
        private Timer inEvaluationTimer;
        private string errorText;
        /// <summary>
        /// Fills the description box and its drag strip in OnPaint.
        /// </summary>
        private Brush infoBrush = new SolidBrush(Color.FromArgb(255, 255, 225));
        private Pen blackPen = new Pen(Color.Black);
        /// <summary>
        /// These pens and the brush are static, so all instances share them.
        /// </summary>
        private static Pen grayPen = new Pen(Color.Gray);
        private static Pen greenPen = new Pen(Color.LightGreen);
        private static Pen redPen = new Pen(Color.Red);
        private static Brush blackBrush = new SolidBrush(Color.Black);
        private Color warningColor;
        private Errors errorId;
        /// <summary>
        /// Term sequence; WriteMath treats a trailing "=" operator as the boundary between input
        /// and result.
        /// </summary>
        protected Term[] terms;
        /// <summary>
        /// Stays -1 (set in Init) within this class; only read through ActiveDebugTermIndex.
        /// </summary>
        private int activeDebugTermIndex;
        /// <summary>
        /// Null until CreateDescription finds a text region. The ShowDescription setter turns the
        /// flag back off when creation fails, so paths guarded by ShowDescription use it without
        /// null checks.
        /// </summary>
        public RegionTranslatable Description;
        /// <summary>
        /// Notified by ShowError before the exception is rethrown.
        /// </summary>
        private ErrorOccuredEventHandler ErrorOccured;
        #endregion

        #region Constructors

        /// <summary>
        /// Init runs first, so the timer and index arrays exist before the property setters below
        /// touch them. Both description setters call CreateHistoryStep.
        /// </summary>
        public RegionEvaluable(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            this.Init();
            this.DescriptionLocation = ElementPosition.Top;
            this.ShowDescription = false;
            this.evaluable = true;
            this.ErrorId = Errors.Unspecified;
            this.optimization = GlobalProfile.DefinitionOptimization;
            // Single "#" operand placeholder; WriteMath skips a contract that consists of exactly
            // this term.
            this.terms = new Term[]{ new Term("#", TermType.Operand, 0) };
            this.Values = new List<Definition>();
            this.DeletedValues = new List<IPrimitive>();
        }

        /// <summary>
        /// Copies the layout, flags and terms from value. Values and DeletedValues start as new
        /// empty lists rather than taking value's contents.
        /// </summary>
        public RegionEvaluable(RegionEvaluable value)
            : base(value)
        {
            this.Init();
            this.DescriptionLocation = value.DescriptionLocation;
            this.ShowDescription = value.ShowDescription;
            // A description is rebuilt whenever the source shows one or has text, and its
            // translations are copied into the new region.
            if (value.ShowDescription || !String.IsNullOrEmpty(value.DescriptionText))
            {
                this.CreateDescription();
                value.Description.CopyTranslations(this.Description);
                this.Description.SetCurrentValue();
            }
            // Recomputes DescriptionSize from the copied text, so the padding matches the new
            // description.
            this.UpdateDescription(value.DescriptionText);
            this.evaluable = value.Evaluable;
            this.ErrorId = value.ErrorId;
            this.optimization = value.Optimization;
            this.terms = new Term[value.terms.Length];
            // Each element is a new Term built from the source element, so the two regions do not
            // share term objects in the array.
            for (int i = this.terms.Length - 1; i >= 0; i--)
            {
                terms[i] = new Term(value.terms[i]);
            }
            this.Values = new List<Definition>();
            this.DeletedValues = new List<IPrimitive>();
        }

        /// <summary>
        /// Resets transient UI and evaluation state for both constructors. A value of -1 marks
        /// "none" for CurrentTermIndexes, ErrorTerm and the active debug term.
        /// </summary>
        private void Init()
        {
            this.activeDebugTermIndex = -1;
            this.DebugTerms = new Dictionary<Term, Point>(TermsByRefComparer);
            this.DescriptionSize = Size.Empty;
            this.layoutInitiated = false;
            this.SelectedTermsIndexes = new int[2];
            this.CurrentTermIndexes = new int[]{-1, -1};
            this.ErrorTerm = -1;
            this.errorText = string.Empty;
            this.inDate = false;
            this.warningColor = TalviMexColors.ErrorEntry;
            this.inEvaluation = false;
            // The timer starts disabled with an interval of 200; arming it through InEvaluation =
            // true is what starts the delay.
            this.inEvaluationTimer = new Timer();
            this.inEvaluationTimer.Enabled = false;
            this.inEvaluationTimer.Interval = 200;
            this.inEvaluationTimer.Raise += new TickEventHandler(InEvaluationTimerTick);
        }

        #endregion

        #region Get/Set methods

        /// <summary>
        /// Read-only; Init sets it to -1 and nothing here changes it.
        /// </summary>
        public int ActiveDebugTermIndex
        {
            get { return this.activeDebugTermIndex; }
        }

        /// <summary>
        /// Terms for debug.
        /// </summary>
        public Dictionary<Term, Point> DebugTerms { get; set; }

        /// <summary>
        /// Example: own flag true but one evaluable child out of date gives false. The check
        /// recurses, because each child's getter checks its own children.
        /// </summary>
        public virtual bool InDate
        {
            get
            {
                foreach (RegionBase region in this.Regions)
                {
                    if (region is RegionEvaluable &&
                        !((RegionEvaluable)region).InDate)
                    {
                        return false;
                    }
                }
                return this.inDate;
            }
            set
            {
                // Going out of date drops the stored error text and error term, so OnPaint no
                // longer draws the red frame for a stale error.
                if (!value)
                {
                    this.ErrorText = string.Empty;
                    this.ErrorTerm = -1;
                }

                // Setting the value cascades to every evaluable child, and through their setters
                // to deeper levels.
                this.inDate = value;
                foreach (RegionBase region in this.Regions)
                {
                    if (region is RegionEvaluable)
                    {
                        ((RegionEvaluable)region).InDate = value;
                    }
                }
            }
        }

        public virtual Errors ErrorId
        {
            get
            {
                return this.errorId;
            }

            set
            {
                this.errorId = value;
            }
        }

        /// <summary>
        /// Clearing the text with null or empty also resets ErrorId to Unspecified; a non-empty
        /// text leaves ErrorId as it is.
        /// </summary>
        public virtual string ErrorText
        {
            get
            {
                return this.errorText;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this.ErrorId = Errors.Unspecified;
                }

                this.errorText = value;
            }
        }

        /// <summary>
        /// Acts only on a real change. Switching off also clears any error text, and a history step
        /// and repaint happen only while the region is activated.
        /// </summary>
        public virtual bool Evaluable
        {
            get
            {
                return this.evaluable;
            }

            set
            {
                if (this.evaluable != value)
                {
                    if (!value)
                    {
                        this.ErrorText = string.Empty;
                    }

                    this.evaluable = value;
                    if (this.IsActivated)
                    {
                        this.CreateHistoryStep("evaluate");
                        this.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// A history step is recorded only on a real change; writes to the internal field elsewhere
        /// bypass it.
        /// </summary>
        public OptimizationType Optimization
        {
            get
            {
                return this.optimization;
            }

            set
            {
                if (this.optimization != value)
                {
                    this.optimization = value;
                    this.CreateHistoryStep("optimize");
                }
            }
        }

        /// <summary>
        /// The getter reports true as soon as the timer is armed, so callers see the evaluation at
        /// once even though the green frame waits for the tick.
        /// </summary>
        public virtual bool InEvaluation
        {
            get
            {
                return this.inEvaluation ||
                       this.inEvaluationTimer.Enabled;
            }

            set
            {
                // Setting true only arms the timer; the flag and the repaint come later from
                // InEvaluationTimerTick.
                if (value)
                {
                    this.inEvaluationTimer.Enabled = value;

                    return;
                }

                // If the evaluation ends before the timer fires, the timer is cancelled. Unless the
                // flag is still set from before, nothing was drawn, so no repaint is needed.
                if (this.inEvaluationTimer.Enabled)
                {
                    this.inEvaluationTimer.Enabled = false;
                    
                    if (!this.inEvaluation)
                        return;
                }

                // Reached when the timer was not running, or when the flag was already set and
                // must be cleared with a repaint.
                this.inEvaluation = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Losing focus also removes focus from the description; gaining focus does not pass it on
        /// to the description.
        /// </summary>
        public override bool Focused
        {
            get
            {
                return base.Focused;
            }

            set
            {
                if (!value &&
                    this.Description != null)
                {
                    this.Description.Focused = value;
                }

                base.Focused = value;
            }
        }

        /// <summary>
        /// Raw flag without the setter's side effects: setting it directly creates no description,
        /// changes no size and records no history.
        /// </summary>
        internal bool showDescription
        {
            get;
            set;
        }

        /// <summary>
        /// Turning it off only records a history step; the enlarged base size is corrected by the
        /// next assignment to Size.
        /// </summary>
        public bool ShowDescription
        {
            get
            {
                return this.showDescription;
            }

            set
            {
                this.showDescription = value;

                if (value)
                {
                    this.CreateDescription();
                    // CreateDescription leaves Description null when the worksheet has no text
                    // region, so the flag is reverted and no size change or history step happens.
                    if (this.Description == null)
                    {
                        this.showDescription = false;
                        return;
                    }

                    // Child regions are unfocused, so keyboard input is not split between a child
                    // and the description.
                    foreach (RegionBase region in Regions)
                        region.Focused = false;

                    UpdateDescription(this.DescriptionText);

                    if (this.IsActivated)
                    {
                        if (this.CurrentTermIndexes != null)
                        {
                            // Index 0 is set to -1 so no term stays current while the description
                            // takes part in focus.
                            this.CurrentTermIndexes[0] = -1;
                        }

                        this.Description.Focused = this.Focused;
                    }

                    // Uses Top-style growth whatever the location is. Example: base 100x40 with
                    // DescriptionSize 126x20 becomes 126x60.
                    base.Size = new Size(System.Math.Max(base.Size.Width, DescriptionSize.Width), base.Size.Height + DescriptionSize.Height);
                }
                this.CreateHistoryStep("");
            }
        }

        /// <summary>
        /// Description size plus 6 in width and 2 in height, or Empty when there is no text and the
        /// description is hidden.
        /// </summary>
        private Size DescriptionSize
        {
            get;
            set;
        }

        public string DescriptionText
        {
            get
            {
                if (this.Description != null)
                {
                    return this.Description.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Creates the description only for non-empty text. It then lays out the description with
        /// PrePainter before reading its Size. Example: a description of 120x18 gives a
        /// DescriptionSize of 126x20.
        /// </summary>
        private void UpdateDescription(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                this.CreateDescription();
            }

            if (this.Description == null)
            {
                return;
            }

            this.Description.PrePainter();
            if (!string.IsNullOrEmpty(value) || this.ShowDescription)
            {
                Size descSize = this.Description.Size;
                this.DescriptionSize = new Size(descSize.Width + 6, descSize.Height + 2);
            }
            else
            {
                // An empty size makes the Size setter and the offsets in OnPaint ignore the
                // description.
                this.DescriptionSize = Size.Empty;
            }

            if (this.IsActivated)
            {
                // Re-layout of this region happens only when it is activated.
                this.PrePainter();
            }
        }

        /// <summary>
        /// The assigned value is the content size, kept in realSize, while base.Size grows to
        /// include the description.
        /// </summary>
        public override Size Size
        {
            get
            {
                return base.Size;
            }

            set
            {
                if (ShowDescription)
                {
                    if (this.DescriptionLocation == ElementPosition.Right ||
                        this.DescriptionLocation == ElementPosition.Left)
                    {
                        // Left and Right place the description beside the content with their
                        // middles aligned. Middle reads realSize, which is assigned only at the
                        // end of the setter, so this height uses the previous content size.
                        base.Size = new Size(value.Width + this.DescriptionSize.Width, 
                                                 System.Math.Max(this.Middle, this.Description.Middle)+
                                                 System.Math.Max(value.Height - this.Middle,
                                                          this.DescriptionSize.Height - this.Description.Middle+4));
                    }
                    else if (this.DescriptionLocation == ElementPosition.Top)
                    {
                        // Top stacks the two. Example: content 100x40 with DescriptionSize 126x20
                        // gives 126x60.
                        base.Size = new Size(System.Math.Max(value.Width, this.DescriptionSize.Width), 
                                                 value.Height + this.DescriptionSize.Height);
                    }
                }
                else
                {
                    // With the description shown but a location other than these three, base.Size
                    // is left unchanged.
                    base.Size = value;
                }
                this.realSize = value;
            }
        }

        /// <summary>
        /// Based on the content size only. Example: a realSize height of 40 gives 16.
        /// </summary>
        public override int Middle
        {
            get
            {
                return this.realSize.Height / 2 - 4;
            }
        }

        /// <summary>
        /// Cleared when evaluation starts. A non-empty list also makes CheckEvaluability pass for
        /// an otherwise empty region.
        /// </summary>
        public virtual List<Definition> Values
        {
            get;
            internal set;
        }

        public virtual List<IPrimitive> DeletedValues
        {
            get;
            internal set;
        }

        /// <summary>
        /// Init fills this with two -1 entries; the ShowDescription setter resets entry 0.
        /// </summary>
        public virtual int[] CurrentTermIndexes
        {
            get;
            set;
        }

        /// <summary>
        /// Two entries, both zero after Init.
        /// </summary>
        public virtual int[] SelectedTermsIndexes
        {
            get;
            set;
        }

        /// <summary>
        /// The setter stores the given array itself without copying it.
        /// </summary>
        public virtual Term[] Terms
        {
            get
            {
                return this.terms;
            }

            set
            {
                this.terms = value;
            }
        }

        /// <summary>
        /// -1 means no failing term; it is reset whenever the region goes out of date.
        /// </summary>
        public virtual int ErrorTerm
        {
            get;
            set;
        }
        #endregion

        #region Public Events

        /// <summary>
        /// Evaluation state changed
        /// </summary>
        public event RegionEvaluationStateEventHandler EvaluationStateChanged;

        /// <summary>
        /// Evaluation required
        /// </summary>
        public event EvaluateActionEventHandler EvaluationRequest;

        /// <summary>
        /// Raised by ShowAvailableTermsList.
        /// </summary>
        public event RegionEventHandler AvailableTermsListShow;
        #endregion

        #region Methods

        /// <summary>
        /// Concrete regions evaluate their terms against the given store here.
        /// </summary>
        public abstract void OnEvaluation(Store store);

        /// <summary>
        /// Create Description.
        /// </summary>
        public void CreateDescription()
        {
            // Idempotent: an existing description is kept, with its handlers and styling.
            if (this.Description != null)
            {
                return;
            }

            RegionBase region;
            // The worksheet supplies a region by the tag "text". It is accepted only if it is a
            // RegionTranslatable, and otherwise Description stays null.
            if (Worksheet.TryGetRegionByTagName(SessionProfile, "text", out region) && region is RegionTranslatable)
            {
                region.Font = new Font(FontFamily.GenericMonospace, 9, FontStyle.Regular);
                region.TextColor = Color.Black;
                // Its repaint requests and resizes are routed back here, so that changes to the
                // description repaint this region and recompute DescriptionSize.
                region.PaintRequested += new PaintEventHandler(this.region_repainting);
                region.Resized += new RegionEventHandler(this.region_OnResize);
                region.DrawBase = false;
                this.Description = (RegionTranslatable)region;
            }
        }

        /// <summary>
        /// Return available terms container.
        /// </summary>
        public virtual RegionEvaluable GetcurrentTermsContainer()
        {
            // Default container for the available-terms list is this region; subclasses may return
            // another.
            return this;
        }

        void region_OnResize(RegionBase sender)
        {
            // A resized description changes DescriptionSize, and therefore the layout of this
            // region.
            this.UpdateDescription(this.DescriptionText);
        }

        void region_repainting(RegionBase sender, Rectangle e)
        {
            // The description is painted inside this region's OnPaint, so any repaint it asks for
            // invalidates the whole region.
            this.Invalidate();
        }


        /// <summary>
        /// One-shot: the timer disables itself, and the green frame appears only if the evaluation
        /// is still running when it fires.
        /// </summary>
        private void InEvaluationTimerTick(object sender, EventArgs e)
        {
            this.inEvaluationTimer.Enabled = false;
            if (!this.inEvaluation)
            {
                this.inEvaluation = true;
                this.Invalidate();
            }
        }

        protected override void ChildRepainting(RegionBase sender, Rectangle e)
        {
            base.ChildRepainting(sender, e);
        }

        /// <summary>
        /// Check if region data is complete;
        /// </summary>
        public virtual bool CheckEvaluability()
        {
            // Requires the evaluable flag, plus either some content or at least one computed
            // value.
            return this.Evaluable &&
                   (!this.IsEmpty() || this.Values.Count > 0);
        }

        /// <summary>
        /// Commands go to the description while it has focus, and otherwise to the region's own
        /// content.
        /// </summary>
        public override void OnCommandSend(string value)
        {
            if (this.Description != null &&
                this.Description.Focused)
            {
                this.Description.OnCommandSend(value);
            }
            else
            {
                base.OnCommandSend(value);
            }
        }

        /// <summary>
        /// Marks this region and its evaluable children out of date first, which clears their
        /// errors, then raises EvaluationRequest. Without subscribers only the out-of-date marking
        /// happens.
        /// </summary>
        public virtual void RequestEvaluation(bool immediate = false)
        {
            if (this.InDate)
            {
                this.InDate = false;
            }

            if (this.EvaluationRequest != null)
            {
                this.EvaluationRequest(this, immediate);
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void ShowAvailableTermsList()
        {
            if (this.AvailableTermsListShow != null)
            {
                this.AvailableTermsListShow(this);
            }
        }

        /// <summary>
        /// Set eveluation state.
        /// </summary>
        /// <param name="state">
        /// If True evaluation start.
        /// If False evalatuion finish.
        /// </param>
        public void SetEvaluationState(bool state)
        {
            // Subscribers are notified before the local reset. When evaluation starts, old values
            // are dropped and the error text cleared, which also resets ErrorId. When it finishes,
            // nothing local changes.
            if (this.EvaluationStateChanged != null)
            {
                this.EvaluationStateChanged(this, state);
            }

            if (state)
            {
                this.Values.Clear();
                this.ErrorText = string.Empty;
            }
        }

        /// <summary>
        /// No layout work by default; subclasses override.
        /// </summary>
        public virtual void InitLayout(Store store)
        {
        }

        /// <summary>
        /// Reports the exception with index -1 and the given term, then rethrows it in every case,
        /// so callers must handle it.
        /// </summary>
        public virtual void ShowError(Exception e, Term value)
        {
            if (this.ErrorOccured != null)
                ErrorOccured(e, -1, value, this);
            throw e;
        }

        /// <summary>
        /// Snapshot of this region used for undo history.
        /// </summary>
        public override HistoryStepBase GetHistoryStep()
        {
            return new HistoryStepEvaluable(this);
        }

        /// <summary>
        /// The description gets the first chance only when it is focused; if its copy fails, the
        /// base copy runs.
        /// </summary>
        public override bool Copy(IClipboardManager clipboard)
        {
            if (this.Description != null &&
                this.Description.Focused &&
                this.Description.Copy(clipboard))
            {
                return true;
            }

            return base.Copy(clipboard);
        }

        /// <summary>
        /// A successful paste into the description can change its size, so layout is redone before
        /// repainting.
        /// </summary>
        public override bool Paste(IClipboardManager clipboard)
        {
            if (this.Description != null &&
                this.Description.Focused &&
                this.Description.Paste(clipboard))
            {
                this.PrePainter();
                this.Invalidate();
                return true;
            }
            return base.Paste(clipboard);
        }
        #endregion
        /// <summary>
        /// Content size without the description; set by the Size setter and used as the origin for
        /// every description offset.
        /// </summary>
        Size realSize;

        /// <summary>
        /// Every set records a history step, even when the value does not change. Writing the
        /// public DescriptionPosition field directly skips that.
        /// </summary>
        public ElementPosition DescriptionLocation
        {
            get
            {
                return DescriptionPosition;
            }
            set
            {
                DescriptionPosition = value;
                this.CreateHistoryStep("");
            }
        }

        public ElementPosition DescriptionPosition;
        /// <summary>
        /// Set when a press hits the drag strip; consumed by the next OnMouseMove or cleared by
        /// OnMouseUp.
        /// </summary>
        bool isDescMove;
        /// <summary>
        /// The content rectangle's size, which is realSize while the description is shown.
        /// </summary>
        public override Size BaseSize
        {
            get
            {
                return this.InnerBounds.Size;
            }
        }
        /// <summary>
        /// Locates the content rectangle inside the full bounds that include the description.
        /// </summary>
        public override System.Drawing.Rectangle InnerBounds
        {
            get
            {
                if (this.ShowDescription)
                {
                    if (this.DescriptionLocation == ElementPosition.Right)
                    {
                        int topCorr;
                        // topCorr is 0 when the content middle is larger, otherwise a negative
                        // amount. Example: Middle 16 and Description.Middle 24 give -8, so Y moves
                        // down by 8.
                        if (Middle > Description.Middle)
                            topCorr = 0;
                        else
                            topCorr = Middle - Description.Middle;
                        return new System.Drawing.Rectangle(Location.X,
                                                     Location.Y - topCorr,
                                                     realSize.Width,
                                                     realSize.Height);
                    }
                    else if (this.DescriptionLocation == ElementPosition.Left)
                    {
                        int topCorr;
                        if (Middle > Description.Middle)
                            topCorr = 0;
                        else
                            topCorr = Middle - Description.Middle;
                        // Content sits to the right of the description, shifted by its width plus
                        // 6.
                        return new System.Drawing.Rectangle(Location.X +
                                                     this.Description.Size.Width+6,
                                                     Location.Y - topCorr,
                                                     realSize.Width,
                                                     realSize.Height);
                    }
                    else if (this.DescriptionLocation == ElementPosition.Top)
                    {

                        // Content sits below the description, shifted by DescriptionSize.Height.
                        return new System.Drawing.Rectangle(Location.X,
                                                     Location.Y + this.DescriptionSize.Height,
                                                     realSize.Width,
                                                     realSize.Height);
                    }
                    // Reached only with a location other than Right, Left or Top.
                    throw new NotImplementedException();
                }
                else
                    return base.InnerBounds;
            }
        }

        /// <summary>
        /// The content area is tested first. Otherwise the point is tested, relative to Location
        /// and with inclusive edges, against the description's area. The caller's topCorr is
        /// subtracted from that area's vertical bounds.
        /// </summary>
        internal override bool IsPointInRegion(Point pnt, int topCorr)
        {
            if (base.IsPointInRegion(pnt, topCorr))
                return true;
            else
            {
                if (this.ShowDescription)
                {
                    Drawing.Rectangle descArea;
                    int descTopCorr = 0;
                    // Positive only when the content middle is larger, which pushes the
                    // description down to line up the middles.
                    if (Middle > Description.Middle)
                        descTopCorr = Middle - Description.Middle;
                    if (this.DescriptionLocation == ElementPosition.Right)
                    {
                        descArea = new Rectangle(realSize.Width,
                                                 descTopCorr,
                                                 this.Description.Size.Width,
                                                 this.Description.Size.Height);
                    }
                    else if (this.DescriptionLocation == ElementPosition.Left)
                    {
                        descArea = new Rectangle(0,
                                                descTopCorr,
                                                this.Description.Size.Width,
                                                this.Description.Size.Height);
                    }
                    else if (this.DescriptionLocation == ElementPosition.Top)
                    {
                        descArea = new Rectangle(0,
                                                 0,
                                                 this.Description.Size.Width,
                                                 this.Description.Size.Height);
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                    if (pnt.X - Location.X >= descArea.X &&
                        pnt.X - Location.X <= descArea.Right &&
                        pnt.Y - Location.Y >= descArea.Y - topCorr &&
                        pnt.Y - Location.Y <= descArea.Bottom - topCorr)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A press outside the content is translated into description coordinates. A translated X
        /// in [-3, 3) hits the drag strip, starts a drag, focuses the description and ends the
        /// handling. Example on the Right: realSize.Width 100 and e.X 101 give 1, a hit.
        /// </summary>
        public override void OnMouseDown(MouseEventArgs e)
        {
            if (!this.FixedLayout &&
                this.Focused &&
                this.ShowDescription)
            {
                if (e.Y < 0 ||
                     e.X < 0 ||
                     e.X > realSize.Width - 2)
                {
                    var ev = GenerateMEAForDescription(e);
                    if (ev.X >= -3 &&
                        ev.X < 3)
                    {
                        this.Description.Focused = true;
                        foreach (var r in Regions)
                            r.Focused = false;
                        isDescMove = true;
                        startPnt = e.Location;
                        return;
                    }
                }
            }
            if (ShowDescription)
            {
                // Other presses outside the content go to the description, children lose focus,
                // and the base still handles the press.
                if (e.Y < 0 ||
                     e.X < 0 ||
                     e.X > realSize.Width)
                {
                    this.Description.OnMouseDown(GenerateMEAForDescription(e));
                    foreach (var r in Regions)
                        r.Focused = false;
                    base.OnMouseDown(e);
                }
                else
                {
                    if (this.Description != null) this.Description.Focused = false;
                    base.OnMouseDown(e);
                }
            }
            else
            {
                if (this.Description != null) this.Description.Focused = false;
                base.OnMouseDown(e);
            }
        }
        public override void OnMouseMove(MouseEventArgs e)
        {
            // The first move after grabbing the strip switches the layout and ends the drag. From
            // Top, moving left chooses Left and otherwise Right; from Left or Right it goes back
            // to Top.
            if (isDescMove)
            {
                if (DescriptionLocation == ElementPosition.Top)
                {
                    if (e.Location.X - startPnt.X < 0)
                        DescriptionLocation = ElementPosition.Left;
                    else
                        DescriptionLocation = ElementPosition.Right;
                    PrePainter();
                }
                else if (DescriptionLocation == ElementPosition.Right ||
                         DescriptionLocation == ElementPosition.Left)
                {
                    DescriptionLocation = ElementPosition.Top;
                    PrePainter();
                }
                isDescMove = false;
            }
            else
            {
                if (ShowDescription)
                {
                    if (e.Y < 0 ||
                         e.X < 0 ||
                         e.X > realSize.Width)
                    {
                        // Moves outside the content are forwarded to the description as well as to
                        // the base.
                        this.Description.OnMouseMove(GenerateMEAForDescription(e));
                    }
                }
                base.OnMouseMove(e);
            }
        }
        public override void OnMouseUp(MouseEventArgs e)
        {
            // Cleared on every release, so a press on the strip without a move starts no later
            // drag.
            isDescMove = false;
            if (ShowDescription)
            {
                if (e.Y < 0 ||
                     e.X < 0 ||
                     e.X > realSize.Width)
                {
                    this.Description.OnMouseUp(GenerateMEAForDescription(e));
                }
            }
            base.OnMouseUp(e);
        }
        /// <summary>
        /// Converts coordinates relative to the content into coordinates relative to the
        /// description. Example for Top: DescriptionSize.Height 20 and e.Y -20 give 0, the
        /// description's top edge.
        /// </summary>
        MouseEventArgs GenerateMEAForDescription(MouseEventArgs e)
        {
            MouseEventArgs descMEA;
            if (DescriptionLocation == ElementPosition.Right)
                descMEA = new MouseEventArgs(e.Button, e.Clicks, e.X - realSize.Width, e.Y - (Middle - Description.Middle), e.Delta);
            else if (DescriptionLocation == ElementPosition.Left)
                descMEA = new MouseEventArgs(e.Button, e.Clicks, e.X + this.DescriptionSize.Width, e.Y - (Middle - Description.Middle), e.Delta);
            else if (DescriptionLocation == ElementPosition.Top)
                descMEA = new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y + this.DescriptionSize.Height, e.Delta);
            else
                throw new NotImplementedException();
            return descMEA;

        }

        /// <summary>
        /// Same strip test as OnMouseDown, but without requiring focus, so the Move cursor shows
        /// before the region is focused.
        /// </summary>
        public override CursorType GetCursorType(MouseEventArgs e)
        {
            if (!this.FixedLayout &&
                this.ShowDescription)
            {
                if (e.Y < 0 ||
                     e.X < 0 ||
                     e.X > realSize.Width - 2)
                {
                    var ev = GenerateMEAForDescription(e);
                    if (ev.X >= -3 &&
                        ev.X < 3)
                    {
                        return CursorType.Move;
                    }
                    else
                        return this.Description.GetCursorType(GenerateMEAForDescription(e));
                }
            }
            return base.GetCursorType(e);
        }

        /// <summary>
        /// x and y are offsets from the clip rectangle's top-left. The rounded box with radius 4 is
        /// filled first, then outlined over the fill.
        /// </summary>
        private void DrawDescContainer(PaintEventArgs e, int x, int y, int width, int height)
        {
            e.Graphics.FillRoundedRectangle(infoBrush,
                                            e.ClipRectangle.Left + x,
                                            e.ClipRectangle.Top + y,
                                            width,
                                            height,
                                            4);
            e.Graphics.DrawRoundedRectangle(blackPen,
                                            e.ClipRectangle.Left + x,
                                            e.ClipRectangle.Top + y,
                                            width,
                                            height,
                                            4);
        }

        /// <summary>
        /// The description is painted first, in the space outside the content. e is then replaced
        /// by a clip around the content only, so the base painting and the status frames surround
        /// the content and not the description.
        /// </summary>
        public override void OnPaint(PaintEventArgs e)
        {
            if (this.ShowDescription)
            {

                int descTopCorr = 0;
                if (DescriptionLocation == ElementPosition.Right)
                {
                    descTopCorr = this.Middle - this.Description.Middle;
                    // Box size is DescriptionSize minus 9 and 5. Example: a description of 120x18
                    // gives DescriptionSize 126x20 and a box of 117x15.
                    DrawDescContainer(e, realSize.Width, descTopCorr, DescriptionSize.Width - 9, this.DescriptionSize.Height - 5);
                    if (!FixedLayout && this.Focused)
                    {
                        // Drag strip 3 wide at realSize.Width - 2, with dots every 5 starting at
                        // 4. Translated, it spans -2 to 1, inside the [-3, 3) hit zone of
                        // OnMouseDown.
                        e.Graphics.FillRectangle(infoBrush,
                                             new Rectangle(e.ClipRectangle.Left + realSize.Width - 2,
                                                           e.ClipRectangle.Top + descTopCorr + 2,
                                                           3,
                                                           this.DescriptionSize.Height - 8));
                        for (int i = 4; i < this.DescriptionSize.Height - 8; i += 5)
                        {
                            e.Graphics.FillEllipse(blackBrush,
                                                    e.ClipRectangle.Left + realSize.Width - 2,
                                                    e.ClipRectangle.Top + descTopCorr + i,
                                                    3, 3);
                        }
                    }
                    this.Description.OnPaint(new PaintEventArgs(e.Graphics,
                                                                new Rectangle(e.ClipRectangle.Left + realSize.Width + 3,
                                                                              e.ClipRectangle.Top + descTopCorr + 2,
                                                                              this.DescriptionSize.Width - 9,
                                                                              this.DescriptionSize.Height - 5)));
                    e = new PaintEventArgs(e.Graphics,
                                          new Rectangle(e.ClipRectangle.Left,
                                                        e.ClipRectangle.Top,
                                                        realSize.Width - 8,
                                                        realSize.Height - 8));
                }
                else if (DescriptionLocation == ElementPosition.Left)
                {
                    descTopCorr = this.Middle - this.Description.Middle;
                    // A negative x offset places the box to the left of the content origin.
                    DrawDescContainer(e, -DescriptionSize.Width, descTopCorr, DescriptionSize.Width - 9, this.DescriptionSize.Height - 5);
                    if (!FixedLayout && this.Focused)
                    {
                        e.Graphics.FillRectangle(infoBrush,
                                             new Rectangle(e.ClipRectangle.Left - this.DescriptionSize.Width - 2,
                                                           e.ClipRectangle.Top + descTopCorr + 2,
                                                           3,
                                                           this.DescriptionSize.Height - 8));
                        for (int i = 4; i < this.DescriptionSize.Height - 8; i += 5)
                        {
                            e.Graphics.FillEllipse(blackBrush,
                                                    e.ClipRectangle.Left - this.DescriptionSize.Width - 2,
                                                    e.ClipRectangle.Top + descTopCorr + i,
                                                    3, 3);
                        }
                    }
                    this.Description.OnPaint(new PaintEventArgs(e.Graphics,
                                                                new Rectangle(e.ClipRectangle.Left - this.DescriptionSize.Width + 3,
                                                                              e.ClipRectangle.Top + descTopCorr + 2,
                                                                              this.DescriptionSize.Width - 9,
                                                                              this.DescriptionSize.Height - 5)));
                    e = new PaintEventArgs(e.Graphics,
                                          new Rectangle(e.ClipRectangle.Left,
                                                        e.ClipRectangle.Top,
                                                        realSize.Width - 8,
                                                        realSize.Height - 8));
                }
                else if (DescriptionLocation == ElementPosition.Top)
                {
                    // For Top, descTopCorr stays 0 and the box sits a full DescriptionSize.Height
                    // above the content.
                    DrawDescContainer(e, 0, -DescriptionSize.Height, DescriptionSize.Width - 9, this.DescriptionSize.Height - 5);
                    if (!FixedLayout && this.Focused)
                    {
                        e.Graphics.FillRectangle(infoBrush,
                                             new Rectangle(e.ClipRectangle.Left - 2,
                                                           e.ClipRectangle.Top - this.DescriptionSize.Height + descTopCorr + 2,
                                                           3,
                                                           this.DescriptionSize.Height - 8));
                        for (int i = 4; i < this.DescriptionSize.Height - 8; i += 5)
                        {
                            e.Graphics.FillEllipse(blackBrush,
                                                    e.ClipRectangle.Left - 2,
                                                    e.ClipRectangle.Top - this.DescriptionSize.Height + descTopCorr + i,
                                                    3, 3);
                        }
                    }
                    this.Description.OnPaint(new PaintEventArgs(e.Graphics,
                                                                new Rectangle(e.ClipRectangle.Left + 3,
                                                                              e.ClipRectangle.Top - this.DescriptionSize.Height + 2,
                                                                              this.DescriptionSize.Width - 9,
                                                                              this.DescriptionSize.Height - 5)));
                    // The Top clip keeps the incoming clip height minus the description height,
                    // unlike the realSize-based clip of Left and Right.
                    e = new PaintEventArgs(e.Graphics,
                                          new Rectangle(e.ClipRectangle.Left,
                                                        e.ClipRectangle.Top,
                                                        realSize.Width - 8,
                                                        e.ClipRectangle.Height - this.DescriptionSize.Height));
                }
            }
            // Regions with DrawBase off, such as the description itself, stop after the
            // description drawing.
            if (!this.DrawBase)
            {
                return;
            }
            base.OnPaint(e);

            // Black square at the top-right marks a region excluded from evaluation.
            if (!this.FixedLayout && !this.evaluable)
            {
                e.Graphics.FillRectangle(blackBrush,
                                         e.ClipRectangle.Right - 4,
                                         e.ClipRectangle.Top - 2,
                                         6,
                                         6);
            }

            // Gray focus frame only for a top-level region whose result is not current.
            if (this.Focused &&
                !this.IsChildRegion && 
                !this.inDate)
            {
                e.Graphics.DrawRectangle(grayPen,
                                         e.ClipRectangle.Left - 2,
                                         e.ClipRectangle.Top - 2,
                                         e.ClipRectangle.Width + 3,
                                         e.ClipRectangle.Height + 3);
            }

            // The green in-evaluation frame takes priority over the red error frame.
            if (this.inEvaluation)
            {
                e.Graphics.DrawRectangle(greenPen,
                                         e.ClipRectangle.X - 2,
                                         e.ClipRectangle.Y - 2,
                                         e.ClipRectangle.Width + 3,
                                         e.ClipRectangle.Height + 3);
            }
            else if (!string.IsNullOrEmpty(this.ErrorText))
            {
                e.Graphics.DrawRectangle(redPen,
                                         e.ClipRectangle.X - 2,
                                         e.ClipRectangle.Y - 2,
                                         e.ClipRectangle.Width + 3,
                                         e.ClipRectangle.Height + 3);
            }
        }
        /// <summary>
        /// Splits the terms into input, result and contract. A trailing binary "=" splits input
        /// from result. A trailing binary "@" in the result then splits off the contract.
        /// </summary>
        public void  WriteMath(XmlTextWriter writer, RegionsEnumerator enumerator)
        {
            Term[] contract = new Term[0];
            Term[] input = this.Terms;
            Term[] result = new Term[0];
            if (input.Length != 0 &&
                input[input.Length - 1] == new Term("=", TermType.Operator, 2))
            {
                Term[][] res = Expression.Split(input, input.Length - 1);
                input = res[0];
                result = res[1];
            }
            if (result.Length != 0 &&
                result[result.Length - 1] == new Term("@", TermType.Operator, 2))
            {
                Term[][] res = Expression.Split(result, result.Length - 1);
                result = res[0];
                contract = res[1];
            }
            // The input element is always written, even when input is empty.
            writer.WriteStartElement("input");
            WriteMathExpressionToXML(writer, enumerator, input);
            writer.WriteEndElement();
            if (contract.Length != 0)
            {
                // A contract made of the single "#" placeholder is not written.
                if (contract.Length != 1 ||
                    !(contract[0] == new Term("#", TermType.Operand, 0)))
                {
                    writer.WriteStartElement("contract");
                    WriteMathExpressionToXML(writer, enumerator, contract);
                    writer.WriteEndElement();
                }
            }
            if (result.Length != 0)
            {
                writer.WriteStartElement("result");
                // The optimization mode is written in lowercase as the result's action.
                writer.WriteAttributeString("action",
                                            this.Optimization.ToString().ToLower());
                WriteMathExpressionToXML(writer, enumerator, result);
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// Writes one "e" element per term, with a type attribute. Operators and functions also get
        /// their argument count. Bracket terms get only a type, and other term types get no type
        /// attribute.
        /// </summary>
        private void WriteMathExpressionToXML(XmlTextWriter writer, RegionsEnumerator enumerator, Term[] terms)
        {
            for (int i = 0; i < terms.Length; i++)
            {
                writer.WriteStartElement("e");
                bool isStringConst = false;
                bool isUnitConst = false;
                switch (terms[i].Type)
                {
                    case TermType.Operand:
                        writer.WriteAttributeString("type", "operand");
                        // A text of at least two characters wrapped in double quotes counts as a
                        // string. A lone quote character has length 1 and does not.
                        isStringConst = !String.IsNullOrEmpty(terms[i].Text) && terms[i].Text.Length >= 2 && terms[i].Text.StartsWith("\"") && terms[i].Text.EndsWith("\"");
                        isUnitConst = !String.IsNullOrEmpty(terms[i].Text) && terms[i].Text.Length >= 1 && terms[i].Text.StartsWith("'");
                        break;
                    case TermType.Operator:
                        writer.WriteAttributeString("type", "operator");
                        writer.WriteAttributeString("args", terms[i].ArgsCount.ToString());
                        break;
                    case TermType.Function:
                        writer.WriteAttributeString("type", "function");
                        writer.WriteAttributeString("args", terms[i].ArgsCount.ToString());
                        isStringConst = !String.IsNullOrEmpty(terms[i].Text) && terms[i].Text.Length >= 2 && terms[i].Text.StartsWith("\"") && terms[i].Text.EndsWith("\"");
                        isUnitConst = !String.IsNullOrEmpty(terms[i].Text) && terms[i].Text.Length >= 1 && terms[i].Text.StartsWith("'");
                        break;
                    case TermType.Bracket:
                        writer.WriteAttributeString("type", "bracket");
                        break;
                }
                var text = terms[i].Text;
                // Strings are checked before units and lose both quotes. A unit loses its leading
                // apostrophe: "'m" is written as m with style unit.
                if (isStringConst)
                {
                    writer.WriteAttributeString("style", "string");
                    writer.WriteString(text.Substring(1, text.Length - 2));
                }
                else if (isUnitConst)
                {
                    writer.WriteAttributeString("style", "unit");
                    writer.WriteString(text.Substring(1));
                }
                else
                {
                    writer.WriteString(text);
                }
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// One comparer instance is shared by all regions and used as the key comparer of
        /// DebugTerms.
        /// </summary>
        internal static TermsReferencesComparer TermsByRefComparer = new TermsReferencesComparer();
    }
}
