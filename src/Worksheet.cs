/*
 * Hosts a worksheet of positioned regions on Android. Regions live in one list that is re-sorted
 * after bulk changes; the class creates and removes them, shifting the others to allow for
 * collapsed areas, routes keyboard commands, menus and mouse cursors, and runs evaluation on a
 * background thread. Regions enter through CreateRegions and ElementCreater, which attach the
 * handlers that DetachEvents later removes; RemoveRegions and Clear take them out again. Region
 * and evaluation events may arrive on other threads, so many handlers re-invoke themselves on the
 * control's thread before touching state. StartEvaluation fills the eval fields and context before
 * starting the worker, and EvaluationOnEval resets them when a run ends or is aborted.
 */
namespace TalviMex.Control
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Diagnostics;
    using System.Drawing;
    using System.ComponentModel;

    using TalviMex.Manager;
    using Pen = TalviMex.Manager.Pen;
    using System.Threading;
    using TalviMex.Math;

    /// <summary>
    /// The region list is private. Outside code reads it through GetRegionsEnumerator, which hides
    /// protected regions, while this class uses GetRegionsEnumeratorInternal over all regions.
    /// Status moves between Opening, Calculation and the edit states, and that value gates what
    /// InsertManager and StartEvaluation accept.
    /// </summary>
    public sealed class Worksheet : WorksheetControl
    {
        #region Types

        /// <summary>
        /// Delegates matching the handlers below, so each handler can re-post itself through Invoke
        /// when it is called off the control's thread.
        /// </summary>
        delegate void SingleRegionDelegate(RegionBase sender);
        delegate void RegionRepaintDelegate(RegionBase sender, Rectangle e);
        delegate void PrepareRegionDelegate(RegionBase sender, bool needInvalidation);
        delegate void EvaluationEndDelegate(string action);
        delegate void EvaluationStateDelegate(RegionEvaluable sender, bool state);
        /// <summary>
        /// Signature of OnFileContextLoad. A handler must assign fileContext, which GetFileContext
        /// then returns instead of building a default FileContext.
        /// </summary>
        public delegate void FileContextLoadDelegate(string fileName, out FileContext fileContext);

        #endregion

        #region Events

        /// <summary>
        /// Raised from v_CollapsedChanged with the password passed by reference, so the handler can
        /// supply it to the area region.
        /// </summary>
        public event PasswordRequestEventHandler OnPasswordRequest;
        public event StatusEventHandler OnStatusChanged;
        public event ProgressEventHandler OnProgressChanged;
        public event StatusEventHandler OnMenuButtonEmulated;
        public event RegionEventHandler OnRegionCreated;
        public event FileContextLoadDelegate OnFileContextLoad;
        /// <summary>
        /// Raised by Clear before anything is removed. Setting cancel keeps the worksheet as it is
        /// and makes Clear, and LinkOpener through it, return false.
        /// </summary>
        public event WorksheetCancelEventHandler OnBeforeWorksheetUnoad;

        #region Debug

        /// <summary>
        /// Forwarded from the evaluation context only when the run was started with debugging on;
        /// see StartEvaluationWorker.
        /// </summary>
        public event TraceEvaluationData OnDataTrace;
        public event DebugOccuredEventHandler OnDebugStart;

        #endregion

        #endregion

        #region Properties

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Dictionary<string, WorksheetInfo> MetaData { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public HistoryManager History { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<Definition> AbsoluteDefinitions { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public WorksheetParams Params { get; set; }

        /// <summary>
        /// True from StartEvaluation until EvaluationOnEval restores Editable.
        /// </summary>
        public bool IsInEvalution
        {
            get { return this.Status == WorksheetEditStatus.Calculation; }
        }

        #endregion

        /// <summary>
        /// Set while an evaluation runs and cleared to null by EvaluationOnEval. A non-null value
        /// makes StartEvaluation refuse a second run.
        /// </summary>
        Thread evalThread;
        /// <summary>
        /// Measures the current run; StartEvaluationAndWait compares its elapsed time with the time
        /// limit.
        /// </summary>
        Stopwatch evalWatch;
        /// <summary>
        /// Context of the running evaluation. It is created before the worker starts and set to
        /// null together with evalThread at the end; SetDebuggerMode does nothing while it is null.
        /// </summary>
        EvaluationContext evalContext;
        /// <summary>
        /// Region range and flags handed to Evaluation.ReEvaluate by the worker. EvaluationOnEval
        /// resets the indexes to -1 and the flags to false.
        /// </summary>
        int evalStartIndex = 0;
        int evalEndIndex;
        bool evalWithTests;
        /// <summary>
        /// Also read by GetEvaluationContext, which copies it into BreakNext.
        /// </summary>
        bool evalWithDebug = false;

        /// <summary>
        /// Files opened by the MBH command and by BACK in read-only mode. LinkOpener replaces both
        /// with the values the loaded file context carries.
        /// </summary>
        string homeFile;
        string backFile;
        /// <summary>
        /// Last status sent through WorksheetStatusChanged, kept so PageStatusManager can skip
        /// events that would repeat it.
        /// </summary>
        WorksheetStatus fullPageStatus;

        /// <summary>
        /// Wheel movement collected between scroll steps. OnMouseWheel resets it to zero each time
        /// it reaches the threshold, so it is below 120 whenever a call starts.
        /// </summary>
        int accumulatedWheelDelta = 0;

        /// <summary>
        /// Re-sorted after bulk changes by regions.Sort(). Several methods rely on that order; for
        /// example, ShiftY stops at the first region above its start.
        /// </summary>
        List<RegionBase> regions;
        List<SectionBase> sections;

        /// <summary>
        /// Shared by all worksheets; built lazily by CustomRegionPlugins and dropped by
        /// ResetCustomRegionPlugins.
        /// </summary>
        static List<PluginInfo> customRegionPlugins;

        public event WorksheetStatusChangedEventHandler WorksheetStatusChanged;

        /// <summary>
        /// An empty title, file name and shortcut, revision 1 and a fresh Guid start every new
        /// worksheet. The history handler is attached here and again by Clear, which replaces the
        /// HistoryManager.
        /// </summary>
        public Worksheet(Android.Content.Context context, SessionProfile sessionProfile)
            : base(sessionProfile, context)
        {
            this.regions = new List<RegionBase>();
            this.sections = new List<SectionBase>();

            this.evalWatch = new Stopwatch();

            this.AbsoluteDefinitions = new List<Definition>();

            this.Params = new WorksheetParams();
            this.Params.Title = string.Empty;
            this.Params.FileName = string.Empty;
            this.Params.Shortcut = string.Empty;
            this.Params.OutputUnitsSystem = UnitsManager.DefaultUnitsSystemName;
            this.homeFile = string.Empty;
            this.backFile = string.Empty;
            this.MetaData = new Dictionary<string, WorksheetInfo>();

            this.Params.Revision = 1;
            this.Params.Id = Guid.NewGuid();

            this.Clipboard = new ClipboardWorker();
            this.IntelliSense = new DynamicAssistance(this);
            this.History = new HistoryManager(this);
            this.History.OnWorksheetHistoryChanged += new HistoryChangedDelegate(History_OnWorksheetHistoryChanged);
        }

        /// <summary>
        /// Marshals to the control's thread, then refreshes the status without forcing it, so an
        /// event goes out only when one of the compared status properties changed.
        /// </summary>
        void History_OnWorksheetHistoryChanged(HistoryManager history)
        {
            if (InvokeRequired)
            {
                HistoryChangedDelegate d = new HistoryChangedDelegate(History_OnWorksheetHistoryChanged);
                this.Invoke(d, new object[] { history });
                return;
            }

            this.PageStatusManager(false);
        }

        /// <summary>
        /// Hook and unhook a region's handlers for a split view. Detaching also repaints the whole
        /// control.
        /// </summary>
        void splittedSheet_OnAttachEvent(RegionBase sender)
        {
            this.AttachEvents(sender);
        }

        void splittedSheet_OnDetachEvent(RegionBase sender)
        {
            this.DetachEvents(sender);
            this.Invalidate();
        }

        /// <summary>
        /// Same enumerator as GetRegionsEnumeratorInternal but with protected regions filtered out.
        /// Used by outside callers, by RefreshContent and by tab navigation.
        /// </summary>
        public RegionsEnumerator GetRegionsEnumerator()
        {
            var enumerator = this.GetRegionsEnumeratorInternal();
            enumerator.filterProtected = true;
            return enumerator;
        }

        /// <summary>
        /// Uses the region's stored location with hidden height ignored. The point overload looks
        /// up a visible position instead; both walk pages with PagesEnumerator.
        /// </summary>
        protected override LocationContext GetLocationContext(RegionBase ctrl)
        {
            return GetLocationContext(this.GetRegionsEnumeratorInternal(), ctrl.Location, true);
        }

        protected override LocationContext GetLocationContext(Point pnt)
        {
            return GetLocationContext(this.GetRegionsEnumeratorInternal(), pnt, false);
        }

        internal LocationContext GetLocationContext(RegionsEnumerator regions, Point pnt, bool ignoreHiddenHeight)
        {
            // MoveToEnd walks pages and regions up to pnt and yields the page offset and collapsed
            // height in effect there.
            var spEnumerator = new PagesEnumerator(regions, this.PageModel, this.PagesOptions, this.WorksheetSize, this.OffsetX);
            return spEnumerator.MoveToEnd(pnt, ignoreHiddenHeight);
        }

        /// <summary>
        /// Returns null for an out-of-range index or for a region without tooltips; otherwise it
        /// returns whatever TryGetTooltip leaves in result.
        /// </summary>
        public Android.Graphics.Bitmap GetCurrentTooltip(int index)
        {
            if (index < 0 || index >= this.regions.Count) return null;

            Android.Graphics.Bitmap result;
            
            if(this.regions[index] is IRegionWithTooltip)
                ((IRegionWithTooltip)this.regions[index]).TryGetTooltip(out result);
            else
                result = null;

            return result;
        }

        /// <summary>
        /// Each input override runs the base handler inside one history transaction, so all region
        /// changes made while handling a single event are recorded together.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            using (this.History.CreateTransaction(false)) base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            using (this.History.CreateTransaction(false)) base.OnKeyPress(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            using (this.History.CreateTransaction(false)) base.OnKeyUp(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            using (this.History.CreateTransaction(false)) base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            using (this.History.CreateTransaction(false)) base.OnMouseUp(e);
        }

        /// <summary>
        /// Scales raw wheel deltas into scroll steps. Magnitudes add up until they reach 120; then
        /// the sign of the latest delta is applied and every 120 becomes 3 units. Example: two
        /// calls with 60 give 120, so base receives 120 * 3 / 120 = 3; one call with -240 gives
        /// -240 * 3 / 120 = -6.
        /// </summary>
        public override void OnMouseWheel(Point point, int delta)
        {
            accumulatedWheelDelta += System.Math.Abs(delta);

            const int scrollThreshold = 120;
            const int scrollFactor = 3;

            // The total is below 120 on entry, so a zero delta always returns here and never
            // reaches the division by its absolute value.
            if (System.Math.Abs(accumulatedWheelDelta) < scrollThreshold)
                return;

            // Only the latest call's direction counts: 80 then -80 accumulates 160, which scrolls
            // -160 * 3 / 120 = -4.
            int original = delta / System.Math.Abs(delta) * accumulatedWheelDelta;
            accumulatedWheelDelta = 0;

            int newDelta = original * scrollFactor / scrollThreshold;
            using (History.CreateTransaction(false))
                base.OnMouseWheel(point, newDelta);
        }

        /// <summary>
        /// Drops the regions yielded by enumerator at destPnt. With Ctrl held it clones them;
        /// otherwise it moves the originals. Offsets are measured from the bounds of the selection,
        /// so each region keeps its position relative to that bounding box.
        /// </summary>
        protected override void CopyOrMoveRegions(RegionsEnumerator enumerator, Point destPnt)
        {
            // An empty enumerator changes nothing and does not even repaint.
            if (!enumerator.MoveNext())
                return;
            var firstRegion = enumerator.Current;

            var selectionBounds = this.GetRegionsBounds(true, 0);

            Point beginRegionLocation = selectionBounds.Location;

            // Adds the scroll offsets so that destPnt is in worksheet coordinates, like the region
            // locations.
            destPnt.X += this.HorizontalOffset;
            destPnt.Y += this.VerticalOffset;

            if (GlobalProfile.IsCtrlKeyPressed)
            {
                // Copying from an unselected region takes focus off the current one so that the
                // first clone can take it below.
                if (!firstRegion.Selected)
                    this.CurrentRegion.Focused = false;

                var newRegions = new List<RegionBase>();

                do
                {
                    // correct new region location

                    var newLocation = new Point(
                        GlobalProfile.Grider(enumerator.AbsoluteLocation.X + destPnt.X - beginRegionLocation.X),
                        GlobalProfile.Grider(enumerator.AbsoluteLocation.Y + destPnt.Y - beginRegionLocation.Y));

                    // If the first clone would land exactly where its source is, after removing
                    // the enumerator's top correction, the drop counts as no move. The loop then
                    // ends with no clones, and CreateRegions receives an empty list.
                    if (newRegions.Count == 0)
                        if (newLocation.X == enumerator.Current.Location.X)
                            if (newLocation.Y == enumerator.Current.Location.Y - enumerator.TopCorrection)
                                break;

                    // Clones keep their source's other properties. CorrectOriginal below keeps
                    // these locations and only adds collapsed height.
                    var newRegion = enumerator.Current.Clone();
                    newRegion.Location = newLocation;
                    newRegions.Add(newRegion);
                }
                while (enumerator.MoveNext());

                this.CreateRegions(newRegions, false, LocationCorrectionMode.CorrectOriginal);

                // When the source was selected, the selection moves to the clones: everything is
                // deselected and the visible clones are selected. Otherwise the first clone is
                // focused with its own location context.
                if (firstRegion.Selected)
                {
                    this.SelectRegions(SelectionType.None);

                    var clonesEnumerator = new RegionsEnumerator(newRegions) { FilterInvisible = true };
                    while (clonesEnumerator.MoveNext())
                        clonesEnumerator.Current.Selected = true;
                }
                else
                    if (newRegions.Count > 0)
                    {
                        this.CurrentContext = this.GetLocationContext(newRegions[0]);
                        newRegions[0].Focused = true;
                    }
            }
            else
            {
                // Both points get their page offset and collapsed height added, so the delta is
                // measured in region coordinates. The start is looked up where destPnt was, at the
                // outline's corner 2 in, or a collapsed area's top would move by its hidden height.
                var ctx = this.GetLocationContext(destPnt);
                destPnt = new Point(ctx.Offset.X + destPnt.X, ctx.Offset.Y + destPnt.Y + ctx.CollapsedHeight);

                ctx = this.GetLocationContext(new Point(beginRegionLocation.X + 2, beginRegionLocation.Y + 2));
                beginRegionLocation = new Point(ctx.Offset.X + beginRegionLocation.X, ctx.Offset.Y + beginRegionLocation.Y + ctx.CollapsedHeight);

                // Targets for all regions are computed first and applied afterwards inside one
                // history transaction. Area regions snap to the horizontal offset instead of
                // following the drag. The +2 matches the 2-pixel lookup above.
                var regionList = new List<RegionBase>();
                var regionLocationList = new List<Point>();
                do
                {
                    regionList.Add(enumerator.Current);
                    regionLocationList.Add(new Point(
                        GlobalProfile.Grider(enumerator.Current is AreaRegion ? this.HorizontalOffset : enumerator.Current.Location.X + destPnt.X - beginRegionLocation.X + 2),
                        GlobalProfile.Grider(enumerator.Current.Location.Y + destPnt.Y - beginRegionLocation.Y + 2)));
                } while (enumerator.MoveNext());

                using (this.History.CreateTransaction(false))
                {
                    for (int i = 0; i < regionLocationList.Count; i++)
                        regionList[i].Location = regionLocationList[i];
                }

                // Recomputes the worksheet size for the new positions. For a drag of an unselected
                // region, that region then becomes current.
                this.WorksheetResizer();

                if (!firstRegion.Selected)
                    this.CurrentRegion = firstRegion;
            }

            this.Invalidate();
        }

        /// <summary>
        /// Makes region the current one, updates every region's Focused flag to match and scrolls
        /// to it. Null clears focus and shows the insertion pointer again. It can be called from
        /// any thread, as it re-invokes itself on the control's thread.
        /// </summary>
        public void FocusRegion(RegionBase region = null)
        {
            if (InvokeRequired)
            {
                SingleRegionDelegate d = new SingleRegionDelegate(FocusRegion);
                this.Invoke(d, new object[] { region });
                return;
            }

            this.CurrentRegion = region;
            this.Pointer.Hide((!this.HasCurrentRegion));

            // Walks all regions so that any stale Focused flag is cleared and repainted; only the
            // current region keeps focus.
            for (int i = this.regions.Count - 1; i >= 0; i--)
            {
                RegionBase item = this.regions[i];

                if (this.CurrentRegion == item)
                {
                    if (!item.Focused)
                        item.Focused = true;

                    this.ScrollToRegion(this.CurrentRegion, false);
                    continue;
                }

                if (item.Focused)
                {
                    item.Focused = false;
                    item.Invalidate();
                }
            }

            if (this.HasCurrentRegion)
                this.CurrentRegion.Invalidate();

            // With no region, the pointer is shown and, once the control is created, IntelliSense
            // and any error tip are hidden before the resize.
            if (region == null)
            {
                this.Pointer.Hide(false);

                if (this.Created)
                {
                    this.IntelliSense.Hide();
                    this.HideError();
                }

                this.WorksheetResizer();
            }
        }

        /// <summary>
        /// Finds the page whose bounds contain the pointer's row, shifted by the current page
        /// offset. It probes at the page's own left edge so that only Y decides. Returns -1 when no
        /// page matches.
        /// </summary>
        public int GetCurrentPageIndex()
        {
            var spEnumerator = new PagesEnumerator(this);
            while (spEnumerator.MoveNext())
            {
                Rectangle bounds = spEnumerator.Current.Bounds;
                if (bounds.Contains(new Point(spEnumerator.Current.Bounds.Left, Pointer.Location.Y + CurrentContext.Offset.Y)))
                    return spEnumerator.Current.Index;
            }

            return -1;
        }

        /// <summary>
        /// Only operands and function calls other than "#" and "∞" can be defined. Text and
        /// numbers never count.
        /// </summary>
        static bool IsTermDefinable(Term term)
        {
            if (MathMethods.IsTextOrNumber(term))
                return false;

            if (term.Type == TermType.Operand || term.Type == TermType.FunctionCall)
                if (term.Text != "#" && term.Text != "∞")
                    return true;

            return false;
        }

        /// <summary>
        /// Puts the cursor on term index of region without selecting a range (termsCount -1) and
        /// scrolls to it. Focus moves to the region when focus is true and another region was
        /// current.
        /// </summary>
        public void ScrollToContent(RegionEvaluable region, int index, bool focus)
        {
            this.MakeRegionShownOnScreen(region, region.Terms[index], -1, index, -1, focus);
        }

        /// <summary>
        /// Reveals term termPosition of guess. It expands the collapsed areas enclosing it, moves
        /// focus to it if asked, places the cursor at the term's end, optionally selects termsCount
        /// terms ending there, and scrolls. GoToDefinition passes the cursor's original term index
        /// as termPositionInitial; when focus is not moved and the target equals that index,
        /// IntelliSense is offered for the term.
        /// </summary>
        void MakeRegionShownOnScreen(RegionEvaluable guess, Term currentTerm, int termPositionInitial, int termPosition, int termsCount, bool focus)
        {
            // Non-single areas come as top and bottom markers. Pushing on a top and popping on a
            // bottom leaves on the stack exactly the areas still open when guess is reached, which
            // are the ones enclosing it.
            var areas = new Stack<AreaRegion>();
            var regions = this.GetRegionsEnumeratorInternal();
            while (regions.MoveNext())
            {
                if (regions.Current is AreaRegion)
                {
                    if (!((AreaRegion)regions.Current).Single)
                        if (((AreaRegion)regions.Current).Top)
                            areas.Push((AreaRegion)regions.Current);
                        else
                            areas.Pop();
                }

                if (regions.Current == guess)
                    break;
            }

            RegionBase prevRegion = null;
            if (this.HasCurrentRegion)
                prevRegion = this.CurrentRegion;

            // Collapse(false) expands an area; areas that are already open are left alone.
            foreach (var area in areas)
                if (area.Collapsed)
                    area.Collapse(false);

            var termsContainer = guess.GetcurrentTermsContainer() as MathRegion;

            if (focus && prevRegion != null && prevRegion != guess)
            {
                prevRegion.Focused = false;
                guess.Focused = true;

                this.CurrentRegion = guess;
                this.CurrentContext = this.GetLocationContext(guess);
            }
            else if (termPositionInitial == termPosition)
                this.IntelliSense.ShowIfNeed(currentTerm);

            termsContainer.CurrentTermIndexes[0] = termPosition;
            // The second index is the last character position of the term's text, and one less
            // again for a term starting with an apostrophe. Example: a 4-character term gives 3,
            // or 2 if it begins with '.
            termsContainer.CurrentTermIndexes[1] = new TermTextManager(SessionProfile).GetFor(currentTerm).Count - 1 - ((currentTerm.Text[0] == '\'') ? 1 : 0);

            // Selects the termsCount terms that end at termPosition: with termPosition 7 and
            // termsCount 3 the range is 5 to 7.
            if (termsCount > -1)
            {
                termsContainer.SelectedTermsIndexes[0] = termPosition - termsCount + 1;
                termsContainer.SelectedTermsIndexes[1] = termPosition;
            }

            termsContainer.Invalidate();
            guess.PrePainter();

            // Scrolling and hiding the pointer happen only while the worksheet has input focus.
            if (!this.Focused)
                return;

            this.ScrollToRegion(guess, false);
            this.Pointer.Hide(true);

            if (guess.Focused)
                this.SetInvisibleCursor(false);
        }

        /// <summary>
        /// Moves the cursor to where the term under it is defined. Evaluable regions are scanned in
        /// order up to and including the current one. Each is searched first for definitions made
        /// with the ':' operator and, if none is found there, for bound variables of calls such as
        /// Functions.Int, Sum, Product, Diff and For. A match in a later region replaces an earlier
        /// one, so the last definition above the cursor wins; with no match, the cursor stays on
        /// its own term.
        /// </summary>
        void GoToDefinition(MenuButtonArgs args)
        {
            bool found = false;
            var guessCandidate = (RegionEvaluable)args.CurrentRegion;
            var termsContainer = guessCandidate.GetcurrentTermsContainer() as MathRegion;

            // Nothing happens when no term is under the cursor or when the term is text, a number
            // or a symbol that cannot be defined.
            if (termsContainer.CurrentTermIndexes[0] == -1 || !IsTermDefinable(termsContainer.Terms[termsContainer.CurrentTermIndexes[0]]))
                return;
            var currentTerm = termsContainer.Terms[termsContainer.CurrentTermIndexes[0]];

            var regions = this.GetRegionsEnumeratorInternal();
            regions.FilterNonEvaluable = true;

            // minPos is the cursor's term index. In the current region, only definitions that do
            // not lie after it are accepted.
            int termPos = termsContainer.CurrentTermIndexes[0];
            int minPos = termPos;
            int termCount;
            // termCount starts as the span that Expression.Split reports for the cursor's term. It
            // is used as the selection length if nothing else is found.
            Expression.Split(termsContainer.Terms, termPos, out termCount);
            ++termCount; // because of overbar
            RegionEvaluable guess = guessCandidate;
            int argsTermCount;
            Term[] terms;
            int stP;

            // found is reset for each region, but guess, termPos and termCount keep the last match
            // across regions.
            while (regions.MoveNext())
            {
                found = false;
                int parIndex = -1;

                while (true)
                {
                    // Finds the next ':' taking two arguments after the previous hit; the search
                    // resumes from parIndex + 1.
                    parIndex = Expression.IndexOf(((RegionEvaluable)regions.Current).Terms, new[] { new Term(":", TermType.IncompleteOperator, 2) }, parIndex + 1);
                    if (parIndex == -1) break;

                    // partitions[0] is the left side of the definition. The arithmetic here treats
                    // parIndex - argsTermCount as the first term of the whole definition, so stP
                    // is the index of the left side's last term.
                    var partitions = Expression.Split(((RegionEvaluable)regions.Current).Terms, parIndex, out argsTermCount);
                    terms = partitions[0];
                    if (Expression.IndexOf(terms, new[] { currentTerm }) != -1)
                    {
                        // The left side ends with the term itself, as it does for a variable or
                        // for the function name of a function definition.
                        if (terms[terms.Length - 1] == currentTerm)
                        {
                            stP = parIndex + terms.Length - 1 - argsTermCount;
                            // A definition that lies after the cursor in the current region is
                            // skipped, and the search goes on with the next ':'.
                            if (regions.Current == args.CurrentRegion)
                            {
                                if (minPos < stP)
                                    continue;
                            }

                            termCount = terms.Length;
                            termPos = stP;
                            guess = regions.Current as RegionEvaluable;
                            found = true;
                        }
                        else if (currentTerm.Type == TermType.Operand)
                            if (terms[terms.Length - 1].Type == TermType.FunctionCall)
                            {
                                // In the current region only, a parameter that forms a whole
                                // argument on its own counts as a match. i sums the argument
                                // lengths to reach its index.
                                if (regions.Current == args.CurrentRegion)
                                {
                                    int i = 0;
                                    foreach (var paramTerms in Expression.Split(terms, terms.Length - 1))
                                    {
                                        if (paramTerms.Length == 1)
                                            if (paramTerms[0] == currentTerm)
                                            {
                                                termCount = 1;
                                                termPos = parIndex + i - argsTermCount;
                                                guess = regions.Current as RegionEvaluable;
                                                found = true;
                                                break;
                                            }

                                        i += paramTerms.Length;
                                    }
                                }
                                else if (terms[0] == currentTerm)
                                    if (terms[terms.Length - 1].Text == Functions.El)
                                        if (terms[terms.Length - 1].ArgsCount == 2 || terms[terms.Length - 1].ArgsCount == 3)
                                        {
                                            termCount = 1;
                                            termPos = parIndex - argsTermCount;
                                            guess = regions.Current as RegionEvaluable;
                                            found = true;
                                        }
                            }
                    }

                    // Only the first matching ':' of a region is taken.
                    if (found) break;
                }

                // Without a ':' match, the term is looked for as a bound variable of one of the
                // listed calls with those argument counts. The loop runs until IndexOf returns -1.
                if (!found)
                    do
                    {
                        parIndex = Expression.IndexOf(((RegionEvaluable)regions.Current).Terms, new Term[] { new Term(Functions.Int, TermType.FunctionCall, 4), 
                                                                                                             new Term(Functions.Int, TermType.FunctionCall, 2), 
                                                                                                             new Term(Functions.Product, TermType.FunctionCall, 4),
                                                                                                             new Term(Functions.Sum, TermType.FunctionCall, 4), 
                                                                                                             new Term(Functions.Diff, TermType.FunctionCall, 2), 
                                                                                                             new Term(Functions.Diff, TermType.FunctionCall, 3), 
                                                                                                             new Term(Functions.For, TermType.FunctionCall, 3) }, parIndex + 1);
                        if (parIndex == -1) break;

                        var partitions = Expression.Split(((RegionEvaluable)regions.Current).Terms, parIndex, out argsTermCount);
                        int indexForTerms;
                        // For calls named Functions.For the variable is the first argument; for
                        // the other calls it is the second.
                        if (((RegionEvaluable)regions.Current).Terms[parIndex].Text == Functions.For)
                            indexForTerms = 0;
                        else
                            indexForTerms = 1;

                        if (partitions[indexForTerms].Length == 1)
                            if (partitions[indexForTerms][0] == currentTerm)
                            {
                                // currentPos starts at the call's first term and adds the lengths
                                // of the arguments that come before the variable.
                                int currentPos = parIndex - argsTermCount;
                                for (int i = 0; i < indexForTerms; i++)
                                    currentPos += partitions[i].Length;

                                // In the current region a bound variable is accepted only when
                                // parIndex - argsTermCount <= minPos < parIndex, that is, when the cursor
                                // lies inside the call's own term range.
                                if (regions.Current == args.CurrentRegion)
                                {
                                    if (parIndex <= minPos)
                                        continue;

                                    // checking, if cursor is entered inside index, to search only above
                                    if (parIndex - argsTermCount > minPos)
                                        continue;
                                }

                                // Matches overwrite earlier ones in the same region without
                                // leaving the loop, so the last bound-variable match in a region
                                // wins.
                                termCount = 1;
                                termPos = currentPos;
                                guess = regions.Current as RegionEvaluable;
                                found = true;
                            }
                    } while (true);

                // The scan never goes past the region the cursor is in.
                if (regions.Current == args.CurrentRegion)
                    break;
            }

            // Passing minPos as the initial position lets MakeRegionShownOnScreen tell whether the
            // target moved.
            this.MakeRegionShownOnScreen(guess, currentTerm, minPos, termPos, termCount, true);
        }

        /// <summary>
        /// Builds the context menu entries that depend on the first given region's type: an
        /// input-data toggle, a language submenu for translatable text, descriptions and area
        /// labels, and evaluation items for evaluable regions. The click handlers act on
        /// args.CurrentRegion, not on the array passed here.
        /// </summary>
        public MenuButton[] GetStaticContextMenuItems(RegionBase[] regions)
        {
            var menuButtons = new List<MenuButton>();

            if (regions[0] is IRegionWithInputData)
            {
                var showInputDataButton = new MenuButton(this.SessionProfile.CurrentLanguage.StringsGUI[536],
                    delegate(MenuButtonArgs args)
                    {
                        ((IRegionWithInputData)args.CurrentRegion).InputDataVisibility = !args.MenuButton.Checked;
                    });
                showInputDataButton.Name = "withinputdata_showinputdata";
                // Checked shows the current visibility; a click sets the opposite of the checked
                // state.
                showInputDataButton.Checked = ((IRegionWithInputData)regions[0]).InputDataVisibility;

                menuButtons.AddRange(new []
                {
                    new MenuButton("-"),
                    showInputDataButton
                });
            }

            if (regions[0] is RegionTranslatable ||
                (regions[0] is RegionEvaluable && ((RegionEvaluable)regions[0]).ShowDescription) ||
                (regions[0] is AreaRegion && ((AreaRegion)regions[0]).LabelRegion != null))
            {
                MenuButton selectLanguageButton = new MenuButton(this.SessionProfile.CurrentLanguage.StringsGUI[204]);
                selectLanguageButton.Name = "translatable_selectlanguage";
                // One child per available language. Its Data holds the abbreviation that
                // ShowTranslationValue receives on click.
                for (int i = 0; i < GlobalProfile.AvailableLanguages.GetLength(0); i++)
                {
                    MenuButton languageButton = new MenuButton(
                        GlobalProfile.AvailableLanguages[i].Name,
                        delegate(MenuButtonArgs args)
                        {
                            // The text to switch is the shown description first, then an area's
                            // label, then the region itself. A region that is none of these is
                            // ignored.
                            RegionTranslatable v;
                            if (args.CurrentRegion is RegionEvaluable && ((RegionEvaluable)args.CurrentRegion).ShowDescription)
                                v = ((RegionEvaluable)args.CurrentRegion).Description;
                            else if (args.CurrentRegion is AreaRegion)
                                v = ((AreaRegion)args.CurrentRegion).LabelRegion;
                            else if (args.CurrentRegion is RegionTranslatable)
                                v = (RegionTranslatable)args.CurrentRegion;
                            else
                                return;

                            v.ShowTranslationValue(args.MenuButton.Data.ToString());
                            // Evaluable regions are laid out again because their description
                            // changed language.
                            if (args.CurrentRegion is RegionEvaluable)
                                args.CurrentRegion.PrePainter();
                        });

                    languageButton.Data = GlobalProfile.AvailableLanguages[i].Abbr;

                    // State is shown only for a single region. The item is Checked when a
                    // translation exists for the language and disabled for the language already
                    // shown, compared without case.
                    if (regions.Length == 1)
                    {
                        RegionTranslatable v;
                        if (regions[0] is RegionEvaluable)
                            v = ((RegionEvaluable)regions[0]).Description;
                        else if (regions[0] is AreaRegion)
                            v = ((AreaRegion)regions[0]).LabelRegion;
                        else
                            v = (RegionTranslatable)regions[0];

                        languageButton.Checked = v.ContainsTranslationValue(GlobalProfile.AvailableLanguages[i].Abbr);
                        languageButton.Enabled = !GlobalProfile.AvailableLanguages[i].Abbr.Equals(v.CurrentLanguage, StringComparison.InvariantCultureIgnoreCase);
                    }

                    languageButton.Name = "translatable_selectlanguage_" + GlobalProfile.AvailableLanguages[i].Abbr.ToLower();
                    selectLanguageButton.AppendChild(languageButton);
                }

                menuButtons.AddRange(new [] { 
                    new MenuButton("-"),
                    selectLanguageButton 
                });
            }

            if (regions[0] is RegionEvaluable)
            {
                MenuButton gotoDefinitionButton = new MenuButton(this.SessionProfile.CurrentLanguage.StringsGUI[563], GoToDefinition);
                // Label 105 is shown for an evaluable region and label 106 otherwise. The click
                // compares the label to decide, so a region that is currently evaluable gets
                // false.
                MenuButton evaluationButton = new MenuButton(
                    ((RegionEvaluable)regions[0]).Evaluable ? this.SessionProfile.CurrentLanguage.StringsGUI[105] : this.SessionProfile.CurrentLanguage.StringsGUI[106],
                    delegate(MenuButtonArgs args)
                    {
                        bool newValue = args.MenuButton.Text != this.SessionProfile.CurrentLanguage.StringsGUI[105];

                        // Turning on sets Evaluable before the request, and turning off clears it
                        // after, so RequestEvaluation always runs while the region is still
                        // evaluable.
                        if (newValue) ((RegionEvaluable)args.CurrentRegion).Evaluable = newValue;

                        ((RegionEvaluable)args.CurrentRegion).RequestEvaluation(true);

                        if (!newValue) ((RegionEvaluable)args.CurrentRegion).Evaluable = newValue;
                    });
                MenuButton showDescritionButton = new MenuButton(
                    this.SessionProfile.CurrentLanguage.StringsGUI[545],
                    delegate(MenuButtonArgs args)
                    {
                        bool newValue = !args.MenuButton.Checked;

                        ((RegionEvaluable)args.CurrentRegion).ShowDescription = newValue;

                        args.CurrentRegion.PrePainter();
                        args.CurrentRegion.Invalidate();
                    });
                // Goes through Insert, so the toggle passes the same command path and status
                // checks as the keyboard shortcut.
                MenuButton breakpointButton = new MenuButton(
                    this.SessionProfile.CurrentLanguage.StringsGUI[665],
                    delegate {
                        this.Insert("TOGGLEBREAKPOINT");
                    });

                gotoDefinitionButton.ShortcutKey = Keys.F12;
                gotoDefinitionButton.Name = "evaluable_gotodefinition";
                evaluationButton.Name = "evaluable_evaluation";
                showDescritionButton.Name = "evaluable_show_description";
                showDescritionButton.Checked = ((RegionEvaluable)regions[0]).ShowDescription;
                breakpointButton.ShortcutKey = Keys.Control | Keys.F8;
                var termsContainer = ((RegionEvaluable)regions[0]).GetcurrentTermsContainer() as MathRegion;
                gotoDefinitionButton.Visible = false;
                // Go to definition is offered only for one region whose math container is not
                // wholly selected, has no term range selected and has a definable term under the
                // cursor.
                if (termsContainer != null && !termsContainer.Selected && regions.Length == 1 && termsContainer.SelectedTermsIndexes[0] == termsContainer.SelectedTermsIndexes[1] &&
                    termsContainer.CurrentTermIndexes[0] != -1 && IsTermDefinable(termsContainer.Terms[termsContainer.CurrentTermIndexes[0]]))
                {
                    gotoDefinitionButton.Visible = true;
                }

                menuButtons.Add(new MenuButton("-"));
                // Breakpoints are not offered in the web application.
                if (!GlobalProfile.IsWebApplication)
                {
                    menuButtons.Add(breakpointButton);
                    menuButtons.Add(new MenuButton("-"));
                }
                menuButtons.Add(gotoDefinitionButton);
                menuButtons.Add(showDescritionButton);
                menuButtons.Add(evaluationButton);
            }

            return menuButtons.ToArray();
        }

        /// <summary>
        /// Chooses the mouse cursor and the index of the region under e. Dragging while picked up
        /// or with selected regions shows a moving cursor, and Ctrl with a pick-up adds to it; the
        /// right button returns that choice at once. Otherwise regions are hit-tested page by page
        /// in screen coordinates scaled by AcceptScaleFactor.
        /// </summary>
        public CursorStatus GetCursorType(MouseEventArgs e)
        {
            bool ctrl = GlobalProfile.IsCtrlKeyPressed && this.isPickedUp;
            CursorStatus currentCursor = new CursorStatus(-1, CursorType.Arrow);

            if (!this.isRectangleSelecting && this.isMouseDown)
                if (this.isPickedUp || this.IsRegionsSelected())
                    currentCursor.CursorType = ctrl ? CursorType.MovingAdd : CursorType.Moving;

            // With the right button, MovingAdd and Move follow the Ctrl key.
            if (e.Button == MouseButtons.Right)
            {
                if (ctrl)
                    if (currentCursor.CursorType == CursorType.Move)
                        currentCursor.CursorType = CursorType.MovingAdd;

                if (!GlobalProfile.IsCtrlKeyPressed)
                    if (currentCursor.CursorType == CursorType.MovingAdd)
                        currentCursor.CursorType = CursorType.Move;

                return currentCursor;
            }
            
            
            // Points beyond the visible worksheet always get the arrow and no region index.
            if(e.X > WorksheetSize.Width || e.Y > WorksheetSize.Height){
                currentCursor.CursorType = CursorType.Arrow;
                return currentCursor;
            }

            currentCursor.CursorType = CursorType.Arrow;
            bool regionHit = false;

            var spEnumerator = new PagesEnumerator(this, delegate(RegionsEnumerator enumerator, int pageIndex, Point offset)
            {
                // Hidden regions and regions with a remote owner are never hit.
                if (!enumerator.Visible)
                    return false;

                if (!String.IsNullOrEmpty(enumerator.Current.RemoteOwner))
                    return false;

                // The callback returns true once a region starts below the pointer, and also after
                // a hit on a focused or selected region; it returns false to go on.
                if (this.AcceptScaleFactor(enumerator.Current.Location.Y + offset.Y - enumerator.TopCorrection - this.VerticalOffset) > e.Y)
                    return true;

                if (this.AcceptScaleFactor(enumerator.Current.Location.X + offset.X - this.HorizontalOffset) <= e.X && this.AcceptScaleFactor(enumerator.Current.Right + offset.X - this.HorizontalOffset) >= e.X)
                    if (this.AcceptScaleFactor(enumerator.Current.Location.Y + offset.Y - enumerator.TopCorrection - this.VerticalOffset) <= e.Y && this.AcceptScaleFactor(enumerator.Current.Bottom + offset.Y - enumerator.TopCorrection - this.VerticalOffset) >= e.Y)
                    {
                        currentCursor.RegionIndex = enumerator.CurrentIndex;
                        regionHit = true;

                        if (enumerator.Current.Focused || enumerator.Current.Selected)
                        {
                            var location = new Point(
                                this.AcceptScaleFactorReverse(e.X) + this.HorizontalOffset - offset.X,
                                this.AcceptScaleFactorReverse(e.Y) + enumerator.TopCorrection + this.VerticalOffset - offset.Y);

                            // Both rectangles start from InnerBounds. Shrinking by 4 and growing
                            // by 1 leaves a frame from 1 pixel outside to 4 pixels inside the
                            // edge. Example: InnerBounds (10,10,100,50) gives inner (14,14,92,42)
                            // and outer (9,9,102,52), so the point (11,30) is in the frame and
                            // shows the move cursor.
                            Rectangle innerBounds = enumerator.Current.InnerBounds;
                            Rectangle outerBounds = enumerator.Current.InnerBounds;
                            innerBounds.Inflate(-4, -4);
                            outerBounds.Inflate(1, 1);

                            // Selected regions always show the move cursor. Inside the frame, the
                            // region picks its own cursor from coordinates relative to InnerBounds
                            // minus the 4-pixel padding.
                            if (enumerator.Current.Selected || (!innerBounds.Contains(location) && outerBounds.Contains(location)))
                                currentCursor.CursorType = ctrl ? CursorType.MovingAdd : CursorType.Move;
                            else
                                currentCursor.CursorType = enumerator.Current.GetCursorType(
                                    new MouseEventArgs(e.Button, 0,
                                        this.AcceptScaleFactorReverse(e.X) - enumerator.Current.InnerBounds.Left + this.HorizontalOffset - offset.X - 4,
                                        this.AcceptScaleFactorReverse(e.Y) + this.VerticalOffset - enumerator.Current.InnerBounds.Top + enumerator.TopCorrection - offset.Y - 4, 0));

                            // as we change outer global variables, we cannot move to start optimization
                            return true;
                        }
                    }

                return false;
            });

            spEnumerator.MoveToEnd();

            if (!regionHit)
                currentCursor.RegionIndex = -1;

            return currentCursor;
        }

        /// <summary>
        /// Applies inc as the font height to all selected regions, or to the current region when
        /// none is selected, or to the session default when there is neither. The value is assigned
        /// as given, not added.
        /// </summary>
        public void SetRegionFontSize(int inc)
        {
            using (this.History.CreateTransaction(false))
            {
                bool selected = false;
                var enumerator = this.GetRegionsEnumeratorInternal();
                enumerator.FilterNonSelected = true;
                while (enumerator.MoveNext())
                {
                    enumerator.Current.FontHeight = inc;
                    enumerator.Current.PrePainter();
                    enumerator.Current.Invalidate();
                    selected = true;
                }

                if (!selected)
                    if (this.HasCurrentRegion)
                    {
                        this.CurrentRegion.FontHeight = inc;
                        this.CurrentRegion.PrePainter();
                        this.CurrentRegion.Invalidate();
                    }
                    else
                    {
                        var update = new SessionOptions { FontHeight = inc };
                        this.SessionProfile.Update(update);
                    }
            }
        }

        /// <summary>
        /// inc picks the colour: 0 is the text colour and 2 the background. Any other value only
        /// lays out and repaints the regions again. At session level, inc is passed to
        /// Drawing.SetColor as it is.
        /// </summary>
        public void SetRegionColor(Color color, int inc)
        {
            using (this.History.CreateTransaction(false))
            {
                bool selected = false;
                var enumerator = this.GetRegionsEnumeratorInternal();
                enumerator.FilterNonSelected = true;
                while (enumerator.MoveNext())
                {
                    switch (inc)
                    {
                        case 0: enumerator.Current.TextColor = color; break;
                        case 2: enumerator.Current.BackColor = color; break;
                    }
                    enumerator.Current.PrePainter();
                    enumerator.Current.Invalidate();
                    selected = true;
                }

                if (!selected)
                    if (this.HasCurrentRegion)
                    {
                        switch (inc)
                        {
                            case 0: this.CurrentRegion.TextColor = color; break;
                            case 2: this.CurrentRegion.BackColor = color; break;
                        }
                        this.CurrentRegion.PrePainter();
                        this.CurrentRegion.Invalidate();
                    }
                    else
                        this.SessionProfile.Drawing.SetColor(inc, color);
            }
        }

        /// <summary>
        /// Toggles borders. For several selected regions, the first one's negated border is applied
        /// to all, so a mixed selection becomes uniform: borders true and false both become false.
        /// </summary>
        public void SetRegionBorder()
        {
            using (this.History.CreateTransaction(false))
            {
                if (!this.HasCurrentRegion)
                {
                    bool? border = null;
                    var enumerator = this.GetRegionsEnumeratorInternal();
                    enumerator.FilterNonSelected = true;

                    while (enumerator.MoveNext())
                    {
                        if (!border.HasValue)
                            border = !enumerator.Current.Border;
                        enumerator.Current.Border = border.Value;
                        enumerator.Current.Invalidate();
                    }
                }
                else
                {
                    this.CurrentRegion.Border = !this.CurrentRegion.Border;
                    this.CurrentRegion.Invalidate();
                }
            }
        }

        /// <summary>
        /// Clears the password of the current area region, or of each selected area region, when
        /// password matches it. A mismatch stops at once and shows an error unless password is
        /// empty, so selected areas earlier in order stay unlocked.
        /// </summary>
        public void UnlockRegion(string password)
        {
            if (this.HasCurrentRegion)
            {
                if (this.CurrentRegion is AreaRegion)
                {
                    if (((AreaRegion)this.CurrentRegion).Password != password)
                    {
                        if (!String.IsNullOrEmpty(password))
                            MessageBox.Show(this.SessionProfile.CurrentLanguage.StringsErrors[91]);
                        return;
                    }

                    ((AreaRegion)this.CurrentRegion).Password = String.Empty;
                }
            }
            else
            {
                var enumerator = this.GetRegionsEnumeratorInternal();
                enumerator.FilterNonSelected = true;
                while (enumerator.MoveNext())
                    if (enumerator.Current is AreaRegion)
                    {
                        if (((AreaRegion)enumerator.Current).Password != password)
                        {
                            if (!String.IsNullOrEmpty(password))
                                MessageBox.Show(this.SessionProfile.CurrentLanguage.StringsErrors[91]);
                            return;
                        }

                        ((AreaRegion)enumerator.Current).Password = String.Empty;
                    }
            }
        }

        /// <summary>
        /// Sets password on the current area region, or on every selected area region when none is
        /// current. Other region types are left as they are, and the whole control is repainted.
        /// </summary>
        public void LockRegion(string password)
        {
            if (this.HasCurrentRegion)
            {
                if (this.CurrentRegion is AreaRegion)
                    ((AreaRegion)this.CurrentRegion).Password = password;
            }
            else
            {
                var enumerator = this.GetRegionsEnumeratorInternal();
                enumerator.FilterNonSelected = true;
                while (enumerator.MoveNext())
                    if (enumerator.Current is AreaRegion)
                        ((AreaRegion)enumerator.Current).Password = password;
            }

            this.Invalidate();
        }

        /// <summary>
        /// Applies the current language again to every translatable text, shown description and
        /// area label, using the same target order as the language menu.
        /// </summary>
        public void SetRegionCurrentTextLang()
        {
            var enumerator = this.GetRegionsEnumeratorInternal();
            while (enumerator.MoveNext())
                if (enumerator.Current is RegionTranslatable || (enumerator.Current is RegionEvaluable && ((RegionEvaluable)enumerator.Current).ShowDescription) || (enumerator.Current is AreaRegion && ((AreaRegion)enumerator.Current).LabelRegion != null))
                {
                    RegionTranslatable tr;
                    if (enumerator.Current is RegionEvaluable && ((RegionEvaluable)enumerator.Current).ShowDescription)
                        tr = ((RegionEvaluable)enumerator.Current).Description;
                    else if (enumerator.Current is AreaRegion)
                        tr = ((AreaRegion)enumerator.Current).LabelRegion;
                    else if (enumerator.Current is RegionTranslatable)
                        tr = (RegionTranslatable)enumerator.Current;
                    else
                        continue;

                    tr.SetCurrentValue();
                }
        }

        /// <summary>
        /// Takes a snapshot of the edit state. Selected regions take precedence over an edited
        /// current region, and an area with a non-empty password counts as locked.
        /// </summary>
        WorksheetStatus GetPageStatus()
        {
            var selected = WorksheetSelectionStatus.None;
            var regionSelected = RegionSelectionStatus.None;
            RegionBase region = null;
            bool locked = false;
                
            if (this.IsRegionsSelected())
                selected = WorksheetSelectionStatus.Selected;
            else if (this.HasCurrentRegion)
                selected = WorksheetSelectionStatus.InEdit;

            if (this.HasCurrentRegion)
            {
                regionSelected = this.CurrentRegion.GetSelectionStatus();
                region = this.CurrentRegion;
                if (region is AreaRegion && !String.IsNullOrEmpty(((AreaRegion)region).Password))
                    locked = true;
            }

            return new WorksheetStatus(this.Status, selected, regionSelected, this.clipboardStatus, this.History.Status, !this.History.IsSaved, region, locked, CurrentContext.PageIndex, PagesCount);
        }

        /// <summary>
        /// Raises WorksheetStatusChanged with a fresh status unless it matches the last one sent.
        /// Only the eight properties listed are compared, so a status that differs only in other
        /// properties is treated as unchanged; forced skips the comparison.
        /// </summary>
        protected override void PageStatusManager(bool forced)
        {
            if (this.WorksheetStatusChanged != null)
            {
                var currentStatus = this.GetPageStatus();

                if (!forced && this.fullPageStatus != null)
                    if (currentStatus.InCtrlSelection == this.fullPageStatus.InCtrlSelection &&
                        currentStatus.PageSelection == this.fullPageStatus.PageSelection &&
                        currentStatus.PageStatus == this.fullPageStatus.PageStatus &&
                        currentStatus.ClipboardStatus == this.fullPageStatus.ClipboardStatus &&
                        currentStatus.UnReDoStatus == this.fullPageStatus.UnReDoStatus &&
                        currentStatus.Region == this.fullPageStatus.Region &&
                        currentStatus.CurrentPageIndex == this.fullPageStatus.CurrentPageIndex && 
                        currentStatus.PagesCount == this.fullPageStatus.PagesCount)
                        return;

                this.fullPageStatus = currentStatus;
                this.WorksheetStatusChanged(this, currentStatus);
            }
        }

        /// <summary>
        /// Reloads translated values and descriptions for all regions except protected ones, then
        /// lays out and repaints each.
        /// </summary>
        public void RefreshContent()
        {
            var regions = this.GetRegionsEnumerator();
            while (regions.MoveNext())
            {
                if(regions.Current is RegionTranslatable)
                    ((RegionTranslatable)regions.Current).SetCurrentValue();

                if (regions.Current is RegionEvaluable && ((RegionEvaluable)regions.Current).Description != null)
                    ((RegionEvaluable)regions.Current).Description.SetCurrentValue();

                regions.Current.PrePainter();
                regions.Current.Invalidate();
            }

            this.Invalidate();
        }

        public void SortRegions()
        {
            this.regions.Sort();
        }

        public override int GetRegionIndex(RegionBase region)
        {
            return this.regions.IndexOf(region);
        }

        /// <summary>
        /// Maps the flag to CorrectWithCursor or CorrectOriginal. PreserveOriginal is only
        /// reachable through the other overload.
        /// </summary>
        public void CreateRegions(IEnumerable<RegionBase> newRegions, bool withProgress, bool useCursorLocation)
        {
            this.CreateRegions(newRegions, withProgress, (useCursorLocation) ? LocationCorrectionMode.CorrectWithCursor : LocationCorrectionMode.CorrectOriginal);
        }

        /// <summary>
        /// Adds regions that are not yet activated. Unless PreserveOriginal is given, each location
        /// is offset by the pointer (CorrectWithCursor), raised by the collapsed height found at
        /// that spot in the existing layout and snapped to the grid. Existing regions below
        /// collapsed parts among the new ones are pushed down by ShiftYForCreate. Status is Opening
        /// for the duration and is restored in finally, even on failure.
        /// </summary>
        public void CreateRegions(IEnumerable<RegionBase> newRegions, bool showProgress = false, LocationCorrectionMode locationCorrection = LocationCorrectionMode.CorrectWithCursor)
        {
            var watch = new Stopwatch();
            watch.Start();
            // While many regions are created, repaint and resize run at most once every 250 ms,
            // and only outside the web application.
            long nextRefreshTime = watch.ElapsedMilliseconds + 250;

            RegionsEnumerator originalRegions = null;
            // Without existing regions there is nothing to shift, so originalRegions stays null
            // and the collapsed-height steps are skipped.
            if (locationCorrection != LocationCorrectionMode.PreserveOriginal && this.regions.Count > 0)
            {
                // copy as regions array may be modified under regions itself
                originalRegions = new RegionsEnumerator(new List<RegionBase>(this.regions));
            }

            // Status and the current region are captured before creation changes them.
            Point pointer = this.Pointer.Location;
            WorksheetEditStatus status = this.Status;
            RegionBase prevFocused = this.CurrentRegion;

            try
            {
                // Opening marks bulk creation; the previous status captured above is restored in
                // finally.
                this.Status = WorksheetEditStatus.Opening;

                // All shift trackers start at zero, meaning that no correction has been handled
                // yet.
                const int none = default(int);

                int lastShiftPoint = none, lastTopCorrection = none;
                int lastHandledShift = none, lastHandledTopCorrection = none;
                int topCorrection = none;

                using (this.History.CreateTransaction(false))
                {
                    // Deactivated regions are not filtered out, so the loop can find the ones to
                    // add; activated ones are skipped inside.
                    var createdRegionsEnumerator = new RegionsEnumerator(new List<RegionBase>(newRegions)) { FilterDeactivated = false };

                    if (showProgress)
                        createdRegionsEnumerator.ProgressChanged += new ProgressEventHandler(v_OnProgressChanged);

                    while (createdRegionsEnumerator.MoveNext())
                    {
                        if (!createdRegionsEnumerator.Current.IsActivated)
                        {
                            // A focused new region without a remote owner becomes current, and
                            // selection is always dropped.
                            if (createdRegionsEnumerator.Current.Focused && String.IsNullOrEmpty(createdRegionsEnumerator.Current.RemoteOwner))
                                this.CurrentRegion = createdRegionsEnumerator.Current;

                            if (createdRegionsEnumerator.Current.Selected)
                                createdRegionsEnumerator.Current.Selected = false;

                            if (locationCorrection != LocationCorrectionMode.PreserveOriginal)
                            {
                                var location = createdRegionsEnumerator.Current.Location;

                                if (locationCorrection == LocationCorrectionMode.CorrectWithCursor)
                                {
                                    location.X += pointer.X;
                                    location.Y += pointer.Y;
                                }

                                if (originalRegions != null)
                                {
                                    // Only visible regions look up a collapsed height; a hidden
                                    // one reuses the value from the last visible region.
                                    if (createdRegionsEnumerator.Visible)
                                        topCorrection = this.GetLocationContext(originalRegions, location, false).CollapsedHeight;
                                }

                                // Example: pointer (40,100), region location (0,20),
                                // CorrectWithCursor and 60 collapsed pixels above (40,120) give
                                // (40,180) before snapping.
                                createdRegionsEnumerator.Current.Location = new Point(GlobalProfile.Grider(location.X), GlobalProfile.Grider(location.Y + topCorrection));

                                if (originalRegions != null)
                                {
                                    // The created enumerator's TopCorrection grows when new
                                    // regions lie inside collapsed areas among themselves. Each
                                    // growth starts or extends a shift point in stored
                                    // coordinates, adjusted by the correction already applied.
                                    if (createdRegionsEnumerator.TopCorrection > lastTopCorrection)
                                    {
                                        int currentShiftPoint = createdRegionsEnumerator.Current.Location.Y - createdRegionsEnumerator.TopCorrection + lastHandledTopCorrection;
                                        if (lastShiftPoint == currentShiftPoint)
                                        {
                                            lastTopCorrection = createdRegionsEnumerator.TopCorrection;
                                        }
                                        else if (lastTopCorrection != createdRegionsEnumerator.TopCorrection)
                                        {
                                            lastShiftPoint = currentShiftPoint;
                                            lastTopCorrection = createdRegionsEnumerator.TopCorrection;
                                        }
                                    }

                                    // Called for every region; ShiftYForCreate does nothing unless
                                    // the correction exceeds what was already applied.
                                    this.ShiftYForCreate(originalRegions, lastShiftPoint, lastTopCorrection, ref lastHandledShift, ref lastHandledTopCorrection);
                                }
                            }

                            // Batch mode: no sort, resize or invalidate per region. These are done
                            // once after the loop.
                            this.ElementCreater(createdRegionsEnumerator.Current, false, true, false);

                            if (!GlobalProfile.IsWebApplication && watch.ElapsedMilliseconds > nextRefreshTime)
                            {
                                this.PrepareRegionDelayed(createdRegionsEnumerator.Current, createdRegionsEnumerator.Visible);
                                nextRefreshTime = watch.ElapsedMilliseconds + 250;
                            }
                        }
                    }
                    // One sort covers all new regions, followed by a repaint and a resize.
                    this.regions.Sort();

                    this.Invalidate();

                    this.WorksheetResizer();
                }
            }
            finally
            {
                // If the current region changed, FocusRegion runs again to bring the focus flags
                // and scrolling into line.
                this.Status = status;
                if (prevFocused != this.CurrentRegion)
                    this.FocusRegion(this.CurrentRegion);

                watch.Stop();
            }
        }

        /// <summary>
        /// Marshals to the control's thread, repaints if asked and resizes for sender.
        /// CreateRegions uses it for progressive refresh.
        /// </summary>
        void PrepareRegionDelayed(RegionBase sender, bool needInvalidation)
        {
            if (InvokeRequired)
            {
                var d = new PrepareRegionDelegate(PrepareRegionDelayed);
                this.Invoke(d, new object[] { sender, needInvalidation });
                return;
            }

            if (needInvalidation)
                this.Invalidate();

            this.WorksheetResizer(sender);
        }

        /// <summary>
        /// A fresh enumerator over the live list, without filters.
        /// </summary>
        protected internal override RegionsEnumerator GetRegionsEnumeratorInternal()
        {
            return new RegionsEnumerator(this.regions);
        }

        public override void RemoveRegions(RegionBase regionToRemove)
        {
            this.RemoveRegions(new[] { regionToRemove });
        }

        /// <summary>
        /// Removes regions, detaching every handler and history registration before disposing each
        /// one. A first pass records, for each change of collapsed height among the removed
        /// regions, the shift point and the running correction. While removing, the remaining
        /// regions are pulled up by the part of that correction not yet applied.
        /// </summary>
        public void RemoveRegions(IEnumerable<RegionBase> regionsToRemove)
        {
            RegionsEnumerator originalRegions = null;
            if (this.regions.Count > 0)
            {
                // copy as regions array may be modified under regions itself
                originalRegions = new RegionsEnumerator(new List<RegionBase>(this.regions));
            }

            // The input is copied first, so passing the worksheet's own list, as Clear does, is
            // not disturbed by the removals below.
            var regionsList = new List<RegionBase>(regionsToRemove);

            const int none = default(int);
            int lastShiftPoint = none, lastTopCorrection = none;
            // Maps each shift point to the running collapsed height of the removed set at that
            // point.
            Dictionary<int, int> remained = new Dictionary<int, int>();
            RegionsEnumerator regionsEnumerator = new RegionsEnumerator(regionsList);

            // Keys are Y minus the collapsed height at the region; a repeated key keeps the last
            // correction.
            while (regionsEnumerator.MoveNext())
                if (lastTopCorrection != regionsEnumerator.TopCorrection)
                {
                    lastShiftPoint = regionsEnumerator.Current.Location.Y - regionsEnumerator.TopCorrection;
                    lastTopCorrection = regionsEnumerator.TopCorrection;
                    if (remained.ContainsKey(lastShiftPoint))
                        remained[lastShiftPoint] = lastTopCorrection;
                    else
                        remained.Add(lastShiftPoint, lastTopCorrection);
                }

            // Positioned on the first recorded shift point; it advances each time that point is
            // handled.
            var remainedEnumerator = remained.GetEnumerator();
            remainedEnumerator.MoveNext();

            using (this.History.CreateTransaction(false))
            {
                int lastHandledTopCorrection = none;

                foreach (var region in regionsList)
                {
                    // Rectangle in visible coordinates: the current context's collapsed height is
                    // subtracted for repainting and pointer placement.
                    var rect = new Rectangle(region.Location.X, region.Location.Y - this.CurrentContext.CollapsedHeight, region.Size.Width, region.Size.Height);

                    // Removing the current region clears it, hides IntelliSense and leaves the
                    // pointer at the region's former place.
                    if (region == this.CurrentRegion)
                    {
                        this.CurrentRegion = null;
                        this.IntelliSense.Hide();
                        this.Pointer.Location = rect.Location;
                    }

                    // Every hook set up by ElementCreater is undone here: events, the helper,
                    // IntelliSense, language tracking and history.
                    this.DetachEvents(region);
                    this.OnDetachEventHelper(region);
                    if (region is RegionEvaluable)
                        this.IntelliSense.DetachEvent((RegionEvaluable)region);
                    if (this.Created && region is RegionTranslatable)
                        this.LanguageNotifier.DetachEvent((RegionTranslatable)region);
                    this.History.UnregisterRegion(region);

                    // Parent is cleared before Dispose, so the region no longer refers to this
                    // worksheet.
                    this.regions.Remove(region);
                    region.Parent = null;
                    region.Dispose();

                    if (originalRegions != null)
                        if (region.Location.Y == remainedEnumerator.Current.Key)
                        {
                            // Shifts by the recorded correction minus what earlier shifts applied,
                            // then remembers the total.
                            this.ShiftYForRemove(originalRegions, remainedEnumerator.Current.Key, remainedEnumerator.Current.Value - lastHandledTopCorrection);
                            lastHandledTopCorrection = remainedEnumerator.Current.Value;
                            remainedEnumerator.MoveNext();
                        }

                    this.Invalidate(rect.Left - this.HorizontalOffset + this.CurrentContext.Offset.X, rect.Top - this.VerticalOffset + this.CurrentContext.Offset.Y, rect.Width, rect.Height, true);
                }
            }

            // Language checks, error tips and the search restart need the control to be created.
            if (this.Created)
            {
                this.LanguageNotifier.Verify();
                this.HideError();

                this.RestartSearch(false, false);
            }

            this.WorksheetResizer();
        }

        /// <summary>
        /// Pushes down every existing region at or below lastShiftPoint by the correction not yet
        /// applied, including invisible ones. Example: with 0 handled, a correction of 40 and point
        /// 200, regions at Y 200 or more move by 40; a later call with 60 moves them by 20 more.
        /// </summary>
        void ShiftYForCreate(RegionsEnumerator originalRegions, int lastShiftPoint, int lastTopCorrection, ref int lastHandledShift, ref int lastHandledTopCorrection)
        {
            if (lastTopCorrection <= lastHandledTopCorrection)
                return;

            ((System.Collections.IEnumerator)originalRegions).Reset();
            originalRegions.FilterInvisible = false;

            while (originalRegions.MoveNext())
                if (originalRegions.Current.Location.Y >= lastShiftPoint)
                    originalRegions.Current.Location = new Point(originalRegions.Current.Location.X,
                        originalRegions.Current.Location.Y + (lastTopCorrection - lastHandledTopCorrection));

            lastHandledShift = lastShiftPoint;
            lastHandledTopCorrection = lastTopCorrection;
        }

        /// <summary>
        /// Pulls up by lastTopCorrection every region that would still lie below lastShiftPoint
        /// afterwards. Example: with point 200 and correction 40, a region at 260 moves to 220, but
        /// one at 230 stays, because 190 is not above 200.
        /// </summary>
        void ShiftYForRemove(RegionsEnumerator originalRegions, int lastShiftPoint, int lastTopCorrection)
        {
            ((System.Collections.IEnumerator)originalRegions).Reset();
            originalRegions.FilterInvisible = false;

            while (originalRegions.MoveNext())
                if (originalRegions.Current.Location.Y - lastTopCorrection > lastShiftPoint)
                    originalRegions.Current.Location = new Point(originalRegions.Current.Location.X,
                        originalRegions.Current.Location.Y - lastTopCorrection);
        }

        /// <summary>
        /// Moves all regions at or below topStart by vertical after snapping it to the grid.
        /// topStart arrives in visible coordinates and gets the collapsed height at that spot
        /// added, so it compares with stored locations. The loop walks from the end and returns at
        /// the first region above topStart, so it depends on the list being sorted by Y.
        /// </summary>
        protected override void ShiftY(int vertical, int topStart)
        {
            vertical = GlobalProfile.Grider(vertical);
            // Example: topStart 300 with 80 collapsed pixels above it becomes 380 in stored
            // coordinates.
            topStart += this.GetLocationContext(new Point(0, topStart)).CollapsedHeight;

            using (this.History.CreateTransaction(false))
            {
                vertical = GlobalProfile.Grider(vertical);

                for (int i = this.regions.Count - 1; i >= 0; i--)
                {
                    var region = this.regions[i];
                    if (region.Location.Y < topStart)
                        return;

                    Point point = region.Location;
                    region.Location = new Point(point.X, point.Y + vertical);
                }
            }
        }

        /// <summary>
        /// Moves the pointer by the deltas after grid snapping; this is refused when not focused or
        /// when the result is negative. If HandleMouseLocationChange made a region current, that
        /// region takes the cursor and true is returned. Otherwise the pointer moves, and the
        /// return value says whether a scroll is needed.
        /// </summary>
        protected override bool MoveCursorAndTryFocusRegion(int xDelta, int yDelta)
        {
            if (!this.Focused)
                return false;

            var point = new Point(GlobalProfile.Grider(this.Pointer.Location.X + xDelta), GlobalProfile.Grider(this.Pointer.Location.Y + yDelta));
            if (point.X < 0 || point.Y < 0)
                return false;

            // The result is nullable, and null counts as no scroll needed.
            var needScroll = this.HandleMouseLocationChange(point, false);

            if (this.HasCurrentRegion)
            {
                this.SetCurrentsForRegion(this.CurrentRegion);
                return true;
            }
            else
                this.Pointer.Location = point;

            this.WorksheetResizer();

            return (needScroll != null && needScroll.Value);
        }

        /// <summary>
        /// Adjusts the scroll offsets to bring into view either the whole region (full) or its
        /// cursor rectangle, keeping gridSize as a margin. x and y are screen positions before
        /// scaling: inner bounds plus target offset, minus scrolling, plus page offset and, for y,
        /// minus collapsed height.
        /// </summary>
        protected override void ScrollToRegion(RegionBase region, bool full)
        {
            if (!this.Focused)
                return;

            Rectangle targetBounds;

            if (full)
                targetBounds = new Rectangle(Point.Empty, region.Size);
            else
                targetBounds = region.CurrentCursorLocation;

            // An empty cursor rectangle means there is nothing to show.
            if (targetBounds == Rectangle.Empty)
                return;

            int hDelta = 0;
            int vDelta = 0;

            var cxt = this.GetLocationContext(region);
            var x = region.InnerBounds.Left + targetBounds.X - this.HorizontalOffset + this.gridSize + cxt.Offset.X;
            var y = region.InnerBounds.Top + targetBounds.Y - this.VerticalOffset + this.gridSize + cxt.Offset.Y - cxt.CollapsedHeight;

            // A target narrower than the view scrolls only enough to clear the right edge or the
            // left margin. A wider one aligns its left side only when the region is entirely off
            // screen.
            if (this.AcceptScaleFactor(targetBounds.Width) < this.WorksheetSize.Width)
            {
                if (this.AcceptScaleFactor(x + targetBounds.Width + this.gridSize) >= this.WorksheetSize.Width)
                {
                    hDelta = x + targetBounds.Width + this.gridSize - this.AcceptScaleFactorReverse(this.WorksheetSize.Width);
                }
                else if (this.AcceptScaleFactor(x) < this.gridSize)
                    hDelta = x - this.gridSize;            
            }
            else if(this.AcceptScaleFactor(region.InnerBounds.X - this.HorizontalOffset) > this.WorksheetSize.Width || 
                this.AcceptScaleFactor(region.InnerBounds.Right - this.HorizontalOffset) < 0)
                hDelta = x - this.gridSize;
                
            if (this.AcceptScaleFactor(targetBounds.Height) < this.WorksheetSize.Height)
            {
                if (this.AcceptScaleFactor(y + targetBounds.Height + this.gridSize) >= this.WorksheetSize.Height)
                {
                    vDelta = y + targetBounds.Height + this.gridSize - this.AcceptScaleFactorReverse(this.WorksheetSize.Height);
                }
                else if (this.AcceptScaleFactor(y) < this.gridSize)
                    vDelta = y - this.gridSize;
            }
            else if (this.AcceptScaleFactor(region.InnerBounds.Y - this.VerticalOffset) > this.WorksheetSize.Height || 
                this.AcceptScaleFactor(region.InnerBounds.Bottom - this.VerticalOffset) < 0)
                vDelta = y - this.gridSize;
            
            // Deltas never scroll past the start: with HorizontalOffset 30, a delta of -50 becomes
            // -30, leaving the offset at 0.
            if (hDelta < -this.HorizontalOffset) hDelta = -this.HorizontalOffset;
            if (vDelta < -this.VerticalOffset) vDelta = -this.VerticalOffset;
            
            this.HorizontalOffset += hDelta;
            this.VerticalOffset += vDelta;
        }

        /// <summary>
        /// A handler of OnFileContextLoad supplies the context; without one, a default FileContext
        /// is built for the file.
        /// </summary>
        FileContext GetFileContext(string fullName)
        {
            FileContext result;

            if (this.OnFileContextLoad != null)
                this.OnFileContextLoad(fullName, out result);
            else
                result = new FileContext(SessionProfile, fullName);

            return result;
        }

        /// <summary>
        /// Lets the action fill args, then inserts whatever regions it put in CurrentRegions.
        /// </summary>
        public override void Insert(ButtonAction action)
        {
            var args = new MenuButtonArgs(this);
            action(args);
            this.Insert(args.CurrentRegions);
        }

        public void Insert(RegionBase[] regions)
        {
            // Only when no region is current and regions were given: the first one is focused and
            // all are placed relative to the pointer.
            if (this.HasCurrentRegion || regions == null || regions.Length == 0)
                return;

            regions[0].Focused = true;

            this.CreateRegions(regions, false, LocationCorrectionMode.CorrectWithCursor);
        }

        /// <summary>
        /// IntelliSense gets the input first. If it consumes it, the method returns before
        /// InsertManager and before the status refresh. Otherwise the command runs inside one
        /// history transaction.
        /// </summary>
        public override void Insert(string value)
        {
            using (this.History.CreateTransaction(false))
            {
                if (this.IntelliSense.HandleInput(value))
                    return;

                this.InsertManager(value);
            }

            this.PageStatusManager(false);
        }

        /// <summary>
        /// Finds the other marker of a non-single area. For a top marker, it notes the enumerator
        /// depth minus one at the marker and returns the first later bottom marker at that depth.
        /// For a bottom marker, it tries each top marker's pair, which is a full scan per top
        /// marker. Single areas have no pair.
        /// </summary>
        bool TryFindAreaPair(AreaRegion known, out AreaRegion result)
        {
            if (known.Single)
            {
                result = null;
                return false;
            }
            else if (known.Top)
            {
                int maxDepth = -1;

                var regions = this.GetRegionsEnumeratorInternal();
                while (regions.MoveNext())
                {
                    if (regions.Current is AreaRegion && !((AreaRegion)regions.Current).Single)
                    {
                        if (known == regions.Current)
                        {
                            maxDepth = regions.Depth - 1;
                        }
                        else if (maxDepth > -1 && maxDepth == regions.Depth)
                            if (!((AreaRegion)regions.Current).Top)
                            {
                                result = regions.Current as AreaRegion;
                                return true;
                            }
                    }
                }
            }
            else
            {
                var regions = this.GetRegionsEnumeratorInternal();
                while (regions.MoveNext())
                {
                    AreaRegion c;
                    if (regions.Current is AreaRegion && !((AreaRegion)regions.Current).Single)
                        if (((AreaRegion)regions.Current).Top)
                            if (this.TryFindAreaPair(regions.Current as AreaRegion, out c))
                                if (known == c)
                                {
                                    result = regions.Current as AreaRegion;
                                    return true;
                                }
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Dispatches one command or typed string. Navigation and scrolling come first, then
        /// read-only actions, history, formatting and other commands, then a gate that blocks
        /// editing outside Editable. Finally the input is routed by state: selected regions, no
        /// current region (pointer mode), or the current region. A current region left empty is
        /// removed at the end, unless a branch returned earlier.
        /// </summary>
        void InsertManager(string value)
        {
            // Selected regions are read once, before any command changes the selection.
            var selectedRegions = this.GetSelectedRegions();

            // TAB moves to the next tab stop, and DOWN does too in read-only mode or while a
            // region is current. Without a current region, the first tab stop not above the
            // pointer is chosen; index falls back to 0 when none qualifies.
            if (value == "TAB" || value == "\t" || ((this.Status == WorksheetEditStatus.ReadOnly || this.HasCurrentRegion) && value == "DOWN"))
            {
                if (this.regions.Count > 0)
                {
                    int index = 0;
                    var enumerator = this.GetRegionsEnumerator();
                    enumerator.FilterInvisible = true;

                    // FilterAllBefore skips the current region and everything before it.
                    if (this.HasCurrentRegion)
                        enumerator.FilterAllBefore = this.regions.IndexOf(this.CurrentRegion) + 1;

                    while (enumerator.MoveNext())
                        if (enumerator.Current.TabStop)
                        {
                            if (!this.HasCurrentRegion)
                                if (Pointer.Location.Y > enumerator.Current.Location.Y - enumerator.TopCorrection)
                                    continue;

                            index = enumerator.CurrentIndex;
                            break;
                        }

                    this.SetCurrentsForRegion(this.regions[index]);
                }
                return;
            }
            else if (value == "BTAB" || value == "\t" || ((this.Status == WorksheetEditStatus.ReadOnly || this.HasCurrentRegion) && value == "UP"))
            {
                // Mirror of the forward case: the last tab stop before the current region, or not
                // below the pointer, wins. The fallback is the last region.
                if (this.regions.Count > 0)
                {
                    int index = this.regions.Count - 1;
                    var enumerator = this.GetRegionsEnumerator();
                    enumerator.FilterInvisible = true;

                    if (this.HasCurrentRegion)
                        enumerator.FilterAllAfter = this.regions.IndexOf(this.CurrentRegion) - 1;

                    while (enumerator.MoveNext())
                        if (enumerator.Current.TabStop)
                        {
                            if (!this.HasCurrentRegion)
                                if (Pointer.Location.Y < enumerator.Current.Location.Y - enumerator.TopCorrection)
                                    continue;

                            index = enumerator.CurrentIndex;
                        }

                    this.SetCurrentsForRegion(this.regions[index]);
                }
                return;
            }
            else if (value == "PAGEUP")
            {
                // Page keys scroll by the scroll bar's LargeChange, clamped to zero or to Maximum
                // minus LargeChange. Without a scroll bar they do nothing.
                if (this.vScrollBar == null) return;

                if (this.VerticalOffset - this.vScrollBar.LargeChange >= 0)
                    this.VerticalOffset -= GlobalProfile.Grider(this.vScrollBar.LargeChange);
                else
                    this.VerticalOffset = 0;

                return;
            }
            else if (value == "PAGEDOWN")
            {
                if (this.vScrollBar == null) return;

                if (this.VerticalOffset + this.vScrollBar.LargeChange <= this.vScrollBar.Maximum - this.vScrollBar.LargeChange)
                    this.VerticalOffset += GlobalProfile.Grider(this.vScrollBar.LargeChange);
                else
                    this.VerticalOffset = GlobalProfile.Grider(this.vScrollBar.Maximum - this.vScrollBar.LargeChange);

                return;
            }
            else if (value == "HOME")
            {
                if (this.vScrollBar == null) return;

                // HOME and END scroll to the top or bottom in pointer mode; with a current region
                // the command goes to the region.
                if (!this.HasCurrentRegion)
                    this.VerticalOffset = 0;
                else
                    this.CurrentRegion.OnCommandSend(value);
                return;
            }
            else if (value == "END")
            {
                if (this.vScrollBar == null) return;

                if (!this.HasCurrentRegion)
                    this.VerticalOffset = this.vScrollBar.Maximum - this.vScrollBar.LargeChange;
                else
                    this.CurrentRegion.OnCommandSend(value);
                return;
            }

            // In read-only mode, ENTER opens the current region's link, and the method goes on
            // afterwards.
            if (this.Status == WorksheetEditStatus.ReadOnly)
            {
                if (value == "ENTER" || value == "\r")
                {
                    if (this.HasCurrentRegion)
                        if (!String.IsNullOrEmpty(this.CurrentRegion.Link))
                            this.LinkOpener(this.CurrentRegion.Link);
                }
            }

            if (this.Status == WorksheetEditStatus.ReadOnly)
            {
                // BACK opens the stored back file only when one is set.
                if (value == "BACK" || value == "\b")
                    if (this.backFile != "")
                    {
                        this.LinkOpener(backFile);
                        return;
                    }
            }

            if (value == "UNDO")
            {
                History.Undo();
                RestartSearch(false, false);
                return;
            }
            else if (value == "REDO")
            {
                History.Redo();
                RestartSearch(false, false);
                return;
            }
            else if (value == "BOLD")
            {
                // Formatting toggles flip each region separately, so a selection with mixed bold
                // stays mixed, inverted.
                if (this.HasCurrentRegion && this.CurrentRegion is IRegionFormatable)
                {
                    ((IRegionFormatable)this.CurrentRegion).Bold = !((IRegionFormatable)this.CurrentRegion).Bold;
                    this.CurrentRegion.PrePainter();
                    this.CurrentRegion.Invalidate();
                }
                else if (selectedRegions.Count > 0)
                    foreach (var region in selectedRegions)
                        if (region is IRegionFormatable)
                        {
                            ((IRegionFormatable)region).Bold = !((IRegionFormatable)region).Bold;
                            region.PrePainter();
                            region.Invalidate();
                        }

                return;
            }
            else if (value == "ITALIC")
            {
                if (this.HasCurrentRegion && this.CurrentRegion is IRegionFormatable)
                {
                    ((IRegionFormatable)this.CurrentRegion).Italic = !((IRegionFormatable)this.CurrentRegion).Italic;
                    this.CurrentRegion.PrePainter();
                    this.CurrentRegion.Invalidate();
                }
                else if (selectedRegions.Count > 0)
                    foreach (var region in selectedRegions)
                        if (region is IRegionFormatable)
                        {
                            ((IRegionFormatable)region).Italic = !((IRegionFormatable)region).Italic;
                            region.PrePainter();
                            region.Invalidate();
                        }

                return;
            }
            else if (value == "UNDERLINE")
            {
                if (this.HasCurrentRegion && this.CurrentRegion is IRegionFormatable)
                {
                    ((IRegionFormatable)this.CurrentRegion).Underline = !((IRegionFormatable)this.CurrentRegion).Underline;
                    this.CurrentRegion.PrePainter();
                    this.CurrentRegion.Invalidate();
                }
                else if (selectedRegions.Count > 0)
                    foreach (var region in selectedRegions)
                        if (region is IRegionFormatable)
                        {
                            ((IRegionFormatable)region).Underline = !((IRegionFormatable)region).Underline;
                            region.PrePainter();
                            region.Invalidate();
                        }

                return;
            }
            else if (value == "MBH")
            {
                // MBH opens the home file; LinkOpener returns false at once for an empty name.
                this.LinkOpener(this.homeFile);
                return;
            }
            else if (value == "GOTODEFINITION")
            {
                // Builds menu arguments for the current evaluable region and runs the same search
                // as the menu item.
                if (this.HasCurrentRegion && this.CurrentRegion is RegionEvaluable)
                {
                    var args = new MenuButtonArgs(this);
                    args.CurrentRegion = this.CurrentRegion;
                    this.GoToDefinition(args);
                }
                return;
            }
            else if (value == "\x1b")
            {
                // Escape cancels one thing, in order: a pick-up for dragging, repainting its
                // bounds; otherwise a selection; otherwise rename or special-character mode of a
                // math region.
                if (this.isPickedUp)
                {
                    this.isPickedUp = false;
                    this.isMouseDown = false;

                    for (int i = this.selectedBounds.Count - 1; i >= 0; i--)
                        this.Invalidate(
                            this.selectedBounds[i].Left,
                            this.selectedBounds[i].Top,
                            this.selectedBounds[i].Right - this.selectedBounds[i].Left,
                            this.selectedBounds[i].Bottom - this.selectedBounds[i].Top, false);

                    return;
                }
                else if (selectedRegions.Count > 0)
                {
                    this.CurrentRegion = null;
                    this.SelectRegions(SelectionType.None);
                    return;
                }
                else if (this.HasCurrentRegion && this.CurrentRegion is MathRegion)
                {
                    // Leaving rename mode goes through the RENAME command, which calls StopRename.
                    if (((MathRegion)this.CurrentRegion).rename)
                        Insert("RENAME");

                    if (((MathRegion)this.CurrentRegion).IsSpecCharsMode)
                        ((MathRegion)this.CurrentRegion).IsSpecCharsMode = false;
                }

                return;
            }
            else if ((this.Status != WorksheetEditStatus.Editable) && value != "COPY" && value != "UP" && value != "DOWN" && value != "RIGHT" && value != "LEFT" &&
                value != "CRIGHT" && value != "CLEFT" && value != "SRIGHT" && value != "SLEFT" && value != "SELECTALL")
                if (value != "TOGGLEBREAKPOINT" || this.Status == WorksheetEditStatus.ReadOnly)
                    return;

            // Only commands that passed the check above reach here: outside Editable, that means
            // copy, arrow navigation and select all, plus TOGGLEBREAKPOINT except in read-only
            // mode. Select all without a current region selects every region; with one, the
            // command goes to the region further down.
            if (value == "SELECTALL" && !this.HasCurrentRegion)
                this.SelectRegions(SelectionType.All);
            else if (value == "AUTOCOMPLETION" || value == "INSERTSECTION")
            {
            }
            else if (value.StartsWith("ALIGNV"))
            {
                // Aligns to the midpoint of the lowest and highest Y, snapped: Y 100 and 160 give
                // 130 before snapping. With nothing selected, the loop below changes nothing.
                int min = int.MaxValue;
                int max = int.MinValue;
                for (int i = selectedRegions.Count - 1; i >= 0; i--)
                {
                    if (selectedRegions[i].Location.Y < min)
                        min = selectedRegions[i].Location.Y;
                    if (selectedRegions[i].Location.Y > max)
                        max = selectedRegions[i].Location.Y;
                }

                int coord = GlobalProfile.Grider((min + max) / 2);

                using (this.History.CreateTransaction(false))
                {
                    for (int i = selectedRegions.Count - 1; i >= 0; i--)
                        selectedRegions[i].Location = new Point(selectedRegions[i].Location.X, coord);
                }
                return;
            }
            else if (value.StartsWith("ALIGNH"))
            {
                // Same as the vertical case, using X.
                int min = int.MaxValue;
                int max = int.MinValue;
                for (int i = selectedRegions.Count - 1; i >= 0; i--)
                {
                    if (selectedRegions[i].Location.X < min)
                        min = selectedRegions[i].Location.X;
                    if (selectedRegions[i].Location.X > max)
                        max = selectedRegions[i].Location.X;
                }

                int coord = GlobalProfile.Grider((min + max) / 2);

                using (this.History.CreateTransaction(false))
                {
                    for (int i = selectedRegions.Count - 1; i >= 0; i--)
                        selectedRegions[i].Location = new Point(coord, selectedRegions[i].Location.Y);
                }
                return;
            }
            else if (value.StartsWith("TOGREEK"))
            {
                // Swaps the character before the cursor between Latin and Greek in the current
                // text, or in the region's description when that has focus. Errors appear in a
                // message box outside the web application.
                try
                {
                    if (this.CurrentRegion is IRegionWithEditableText)
                    {
                        var region = (IRegionWithEditableText)this.CurrentRegion;
                        bool inCLine = true;
                        if (this.CurrentRegion is RegionEvaluable && ((RegionEvaluable)this.CurrentRegion).ShowDescription)
                            if (((RegionEvaluable)this.CurrentRegion).Description.Focused)
                            {
                                region = (IRegionWithEditableText)((RegionEvaluable)this.CurrentRegion).Description;
                                inCLine = false;
                            }

                        char prev;

                        if (region.TryGetPreviousChar(out prev))
                            if (region.SetPreviousChar(Worksheet.ToGreek(prev)))
                            {
                                ((RegionBase)region).PrePainter();
                                ((RegionBase)region).Invalidate();
                            }

                        this.IntelliSense.ShowIfNeed(this.CurrentRegion, inCLine);
                    }
                }
                catch (GeneralException e)
                {
                    if (!GlobalProfile.IsWebApplication)
                        MessageBox.Show(e.GetErrorText(this.SessionProfile));
                }
                catch (Exception e)
                {
                    if (!GlobalProfile.IsWebApplication)
                        MessageBox.Show(e.Message);
                }
                return;
            }
            else if (value.StartsWith("RENAME"))
            {
                if (this.HasCurrentRegion && this.CurrentRegion is MathRegion)
                {
                    if (((MathRegion)this.CurrentRegion).rename)
                        ((MathRegion)this.CurrentRegion).StopRename();
                    else
                        ((MathRegion)this.CurrentRegion).StartRename();

                    this.CurrentRegion.Invalidate();
                }
                return;
            }
            else if (value.StartsWith("SPECIALCHARS"))
            {
                if (this.HasCurrentRegion && this.CurrentRegion is MathRegion)
                    ((MathRegion)this.CurrentRegion).IsSpecCharsMode = !((MathRegion)this.CurrentRegion).IsSpecCharsMode;
                return;
            }
            else if (value == "INVERT" || value == "EXPAND" || value == "DET" || value == "DIFF" || value == "CALCULATE" || value == "SOLVE")
            {
                // Preprocessing actions need a current math region; HandlePreprocessingAction
                // inserts the result below it.
                try
                {
                    if (!this.HasCurrentRegion)
                        throw new GeneralException(Errors.E239);

                    this.HandlePreprocessingAction(this.CurrentRegion, value);
                }
                catch (GeneralException e)
                {
                    if (!GlobalProfile.IsWebApplication)
                        MessageBox.Show(e.GetErrorText(this.SessionProfile), GlobalProfile.Info.Title);
                    return;
                }
                catch (Exception e)
                {
                    if (!GlobalProfile.IsWebApplication)
                        MessageBox.Show(e.Message, GlobalProfile.Info.Title);
                    return;
                }
            }
            else if (selectedRegions.Count > 0)
            {
                // With a selection, COPY and CUT put the selected regions on the clipboard, and
                // CUT then continues to removal.
                if (value == "COPY" || value == "CUT")
                {
                    this.Clipboard.SetRegions(this);
                    // The clipboard status reflects whether anything was actually stored.
                    this.clipboardStatus = this.Clipboard.ContainsAny ? ClipboardStatus.HasData : ClipboardStatus.Empty;
                }

                if (value == "\b" || value == "BACK" || value == "DELETE" || value == "CUT")
                {
                    #region Remove Regions

                    var regionsForRemove = new List<RegionBase>();
                    var matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;

                    while (matchedRegions.MoveNext())
                    {
                        regionsForRemove.Add(matchedRegions.Current);

                        // Removing an expanded area's marker also removes its partner marker, so
                        // no unpaired top or bottom is left; collapsed areas are not paired here.
                        AreaRegion area = matchedRegions.Current as AreaRegion;
                        if (area != null && !area.Collapsed)
                        {
                            AreaRegion match;

                            if (this.TryFindAreaPair(area, out match))
                                if (!match.Selected)
                                    regionsForRemove.Add(match);
                        }
                    }

                    this.RemoveRegions(regionsForRemove);
                    this.Invalidate();

                    #endregion
                }
                else if (value == "LEFT")
                {
                    // The move is refused as a whole when any non-area region would go left of
                    // zero. Area markers never move sideways.
                    var matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;
                    while (matchedRegions.MoveNext())
                        if (!(matchedRegions.Current is AreaRegion))
                            if (matchedRegions.Current.Location.X - this.gridSize < 0)
                                return;

                    matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;
                    while (matchedRegions.MoveNext())
                        if (!(matchedRegions.Current is AreaRegion))
                            matchedRegions.Current.Location = new Point(matchedRegions.Current.Location.X - this.gridSize,
                                matchedRegions.Current.Location.Y);

                    // Re-sorted after moving, since the positions changed.
                    this.regions.Sort();
                    this.WorksheetResizer();
                }
                else if (value == "UP")
                {
                    var matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;
                    while (matchedRegions.MoveNext())
                    {
                        // Only the first selected region in list order is checked, which is the
                        // topmost one while the list is sorted by Y.
                        if (matchedRegions.Current.Location.Y - this.gridSize < 0)
                            return;
                        break;
                    }

                    matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;
                    while (matchedRegions.MoveNext())
                        matchedRegions.Current.Location = new Point(matchedRegions.Current.Location.X,
                            matchedRegions.Current.Location.Y - this.gridSize);

                    this.regions.Sort();
                    this.WorksheetResizer();
                }
                else if (value == "RIGHT")
                {
                    var matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;
                    while (matchedRegions.MoveNext())
                        if (!(matchedRegions.Current is AreaRegion))
                            matchedRegions.Current.Location = new Point(matchedRegions.Current.Location.X + this.gridSize,
                                matchedRegions.Current.Location.Y);
                    this.regions.Sort();
                    this.WorksheetResizer();
                }
                else if (value == "DOWN")
                {
                    var matchedRegions = this.GetRegionsEnumeratorInternal();
                    matchedRegions.FilterNonSelected = true;
                    while (matchedRegions.MoveNext())
                        matchedRegions.Current.Location = new Point(matchedRegions.Current.Location.X,
                            matchedRegions.Current.Location.Y + this.gridSize);
                    this.regions.Sort();
                    this.WorksheetResizer();
                }
                else if (value != "COPY")
                {
                    // Any other input clears the selection and is dispatched again in pointer
                    // mode.
                    this.SelectRegions(SelectionType.None);
                    this.CurrentRegion = null;
                    this.Insert(value);
                }
            }
            else if (!this.HasCurrentRegion)
            {
                // Paste prefers the worksheet's own region format, placing the regions with the
                // current page offset and collapsed height. Otherwise the first enabled plugin
                // whose format is on the clipboard and whose new region accepts the paste creates
                // a region at the pointer.
                if (value == "PASTE")
                {
                    if (Clipboard.Contains("ByteArray", ClipboardWorker.RegionsFormat))
                    {
                        this.SelectRegions(SelectionType.None);

                        this.Clipboard.GetRegions(this, this.CurrentContext.Offset.Y + this.CurrentContext.CollapsedHeight);
                    }
                    else
                    {
                        foreach (var u in CustomRegionPlugins)
                            if (u.Enabled)
                                if (Clipboard.Contains(((IPluginCustomRegion)u.Plugin).SupportedClipboardFormats))
                                {
                                    // The plugin region gets its Parent before Paste and is added
                                    // only when its paste succeeds.
                                    var pluginRegion = ((IPluginCustomRegion)u.Plugin).CreateNew(this.SessionProfile);
                                    pluginRegion.Parent = this;

                                    if (pluginRegion.Paste(Clipboard))
                                    {
                                        pluginRegion.Focused = true;
                                        this.CreateRegions(new[] { pluginRegion }, false, LocationCorrectionMode.CorrectWithCursor);
                                        break;
                                    }
                                }
                    }
                    return;
                }
                else if (value == "CUT")
                {
                    return;
                }
                else if (value == "LEFT")
                {
                    this.MoveCursorAndTryFocusRegion(-this.gridSize, 0);
                    return;
                }
                else if (value == "RIGHT" || value == " ")
                {
                    this.MoveCursorAndTryFocusRegion(this.gridSize, 0);
                    return;
                }
                else if (value == "UP")
                {
                    this.MoveCursorAndTryFocusRegion(0, -this.gridSize);
                    return;
                }
                else if (value == "DOWN")
                {
                    this.MoveCursorAndTryFocusRegion(0, this.gridSize);
                    return;
                }
                else if (value == "\b" || value == "BACK")
                {
                    // BACK pulls content at and below the pointer up by one grid step and moves
                    // the pointer up with it. DELETE pulls up content one step lower without
                    // moving the pointer. ENTER pushes content down and moves the pointer down.
                    if (this.Pointer.Location.Y - this.gridSize < 0)
                        return;

                    this.ShiftY(-this.gridSize, this.Pointer.Location.Y);
                    this.MoveCursorAndTryFocusRegion(0, -this.gridSize);
                }
                else if (value == "DELETE")
                {
                    this.ShiftY(-this.gridSize, this.Pointer.Location.Y + this.gridSize);
                    this.MoveCursorAndTryFocusRegion(0, 0);
                }
                else if (value == "\r" || value == "ENTER")
                {
                    this.ShiftY(this.gridSize, this.Pointer.Location.Y);
                    this.MoveCursorAndTryFocusRegion(0, this.gridSize);
                }
                else if (value != "=" && value != "=/" && value != "=_" && value != "COPY")
                {
                    // Any other text starts a new math region at the pointer. The recursive Insert
                    // then sends the text to that region, which is now current.
                    RegionBase region;

                    // regular way
                    region = new MathRegion(this.SessionProfile);

                    region.Focused = true;
                    this.CreateRegions(new[] { region }, false, LocationCorrectionMode.CorrectWithCursor);
                    this.Insert(value);
                }
            }
            else
            {
                // With a current region, COPY and CUT copy its selection, and CUT then continues
                // as a backspace to delete it.
                if (value == "COPY" || value == "CUT")
                {
                    if (this.CurrentRegion.Copy(Clipboard))
                        this.clipboardStatus = ClipboardStatus.HasData;

                    if (value == "COPY")
                        return;
                    value = "\b";
                }
                else if (value == "PASTE")
                {
                    // Paste failures inside the region are ignored.
                    try
                    {
                        this.CurrentRegion.Paste(Clipboard);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    if (value == "SELECTALL")
                    {
                        this.CurrentRegion.OnCommandSend(value);
                        return;
                    }
                    else if (value == "TOGGLEBREAKPOINT")
                    {
                        // Toggles a breakpoint on the term under the cursor. DebugTerms maps each
                        // breakpoint term to Point.Empty when it is added, and during a run the
                        // term is also passed to the running context.
                        var evaluable = CurrentRegion as RegionEvaluable;

                        if (evaluable != null && evaluable.CurrentTermIndexes[0] > -1)
                        {
                            var term = evaluable.Terms[evaluable.CurrentTermIndexes[0]];
                            if (evaluable.DebugTerms.ContainsKey(term))
                                evaluable.DebugTerms.Remove(term);
                            else
                                evaluable.DebugTerms.Add(term, Point.Empty);

                            evaluable.PrePainter();
                            evaluable.Invalidate();

                            if (this.evalThread != null)
                                this.evalContext.AddBreakpoint(term, true);

                            this.UpdateScrollBarBookmarks();
                        }
                        return;
                    }
                    else if (value == "\r" || value == "ENTER")
                        if (!GlobalProfile.IsCtrlKeyPressed && !GlobalProfile.IsShiftKeyPressed)
                        {
                            // Plain ENTER leaves the region: an empty one is deleted, otherwise it
                            // loses focus. With Ctrl or Shift, the key goes to the region.
                            if (!TryDeleteRegionIfEmpty(this.CurrentRegion))
                                this.CurrentRegion.Focused = false;

                            return;
                        }

                    // A space in a math region may turn it into a text region. The new region
                    // replaces the old one at the pointer, and once the control is created its
                    // language tracking is restarted.
                    if (value == " " && CurrentRegion is MathRegion && ((MathRegion)CurrentRegion).TryConvertToText(ref value, out RegionBase newRegion))
                    {
                        newRegion.Focused = true;

                        RemoveRegions(CurrentRegion);
                        CreateRegions(new [] { newRegion }, false, LocationCorrectionMode.CorrectWithCursor);

                        if (Created)
                            LanguageNotifier.Restart((RegionTranslatable)newRegion, true);
                    }
                }

                // '=/' and '=_' set the answer's fraction format before sending '='; a plain '='
                // resets it to the default.
                if (value == "=/")
                {
                    if (this.CurrentRegion is MathRegion)
                    {
                        ((MathRegion)this.CurrentRegion).Answer.FractionType = FractionsType.Basic;
                        this.CurrentRegion.OnCommandSend("=");
                    }
                }
                else if (value == "=_")
                {
                    if (this.CurrentRegion is MathRegion)
                    {
                        ((MathRegion)this.CurrentRegion).Answer.FractionType = FractionsType.Decimal;
                        this.CurrentRegion.OnCommandSend("=");
                    }
                }
                else if (value == "PASTE") { }
                else
                {
                    // SENTER reaches the region as a plain carriage return.
                    if (value == "SENTER") value = "\r";

                    if (value == "=" && this.CurrentRegion is MathRegion)
                        ((MathRegion)this.CurrentRegion).Answer.FractionType = FractionsType.Default;

                    this.CurrentRegion.OnCommandSend(value);
                }

                if (this.HasCurrentRegion)
                    this.ScrollToRegion(this.CurrentRegion, false);
            }

            // A region left empty by any of the steps above is deleted.
            if (this.HasCurrentRegion)
                this.TryDeleteRegionIfEmpty(this.CurrentRegion);
        }

        /// <summary>
        /// Runs a symbolic or numeric action on the selected terms of a math region and inserts the
        /// result as a new math region just below it, pushing later content down. Definitions come
        /// from a store built while enumerating evaluable regions up to the target. DIFF and SOLVE
        /// build a two-argument call from the side elements and the single selected term. EXPAND
        /// and CALCULATE work on the selection, and other actions wrap it in a one-argument call
        /// named by the lower-cased action.
        /// </summary>
        public void HandlePreprocessingAction(RegionBase initRegion, string value)
        {
            MathRegion region;
            if (initRegion is MathRegion)
                region = (MathRegion)initRegion;
            else
                throw new GeneralException(Errors.E239);

            var selected = region.GetSelectedItems();
            var side = region.GetSideElements();
            Term[] parameters = null;
            if (selected == null)
                throw new GeneralException(Errors.E239);

            int i = 0;
            var action = value.ToLower();
            Store s;

            // Only evaluable regions are visited, and AbsoluteDefinitions is handed to the
            // enumerator for the store.
            var regions = this.GetRegionsEnumeratorInternal();
            regions.FilterNonEvaluable = true;
            regions.AbsoluteDefinitions = this.AbsoluteDefinitions;
            // Leaves the enumerator on the target region before CreateStore builds the store from
            // it.
            while (regions.MoveNext())
            {
                if (regions.Current == region)
                    break;
            }

            s = regions.CreateStore(this.GetEvaluationContext());
            if (value == "DIFF" || value == "SOLVE")
            {
                if (selected.Length != 1)
                    throw new GeneralException(Errors.E278);

                // Terms are laid out with the call after its arguments: the side terms, then the
                // selected term, then a two-argument call named 'diff' or 'solve'.
                parameters = new Term[side.Length + 2];
                for (i = 0; i < side.Length; i++)
                    parameters[i] = new Term(side[i]);
                parameters[i++] = new Term(selected[0]);
                parameters[i] = new Term(action, TermType.FunctionCall, 2);

                if (value == "SOLVE")
                    parameters = Decision.NumericCalculation(Entry.Create(parameters), s).obj.ToTerms();
                // DIFF first differentiates symbolically, then tries a numeric evaluation, and
                // falls back to preprocessing the symbolic result when that throws.
                if (value == "DIFF")
                {
                    parameters = Decision.SymbolicCalculation(Entry.Create(parameters), s).ToTerms();
                    try
                    {
                        parameters = TalviMex.Math.Numeric.Expression.Calculate(parameters, s).obj.ToTerms();
                    }
                    catch
                    {
                        parameters = Decision.Preprocessing(Entry.Create(parameters), s).ToTermsList().ToArray();
                    }
                }
            }
            else if (value == "EXPAND")
            {
                parameters = Decision.SymbolicCalculation(Entry.Create(selected), s).ToTerms();
            }
            else if (value == "CALCULATE")
            {
                parameters = Decision.NumericCalculation(Entry.Create(selected), s).obj.ToTerms();
            }
            else
            {
                // For the remaining actions, such as INVERT or DET: numeric evaluation first,
                // symbolic if that throws.
                parameters = new Term[selected.Length + 1];
                for (i = 0; i < selected.Length; i++)
                    parameters[i] = new Term(selected[i]);
                parameters[i] = new Term(action, TermType.FunctionCall, 1);

                try
                {
                    parameters = Decision.NumericCalculation(Entry.Create(parameters), s).obj.ToTerms();
                }
                catch
                {
                    parameters = Decision.SymbolicCalculation(Entry.Create(parameters), s).ToTerms();
                }
            }

            // Parentheses in the result are checked before it becomes a region.
            MathRegion.CheckForMissingParenthesis(ref parameters);

            var result = new MathRegion(this.SessionProfile) { Terms = parameters };

            result.PrePainter();

            // Space for the result is made from the region's bottom in visible coordinates. The
            // result goes 4 pixels below it, snapped, and CorrectOriginal then adds the collapsed
            // height back.
            ShiftY(result.Size.Height, region.Bottom - (this.CurrentContext.Offset.Y + this.CurrentContext.CollapsedHeight));

            result.Location =
                new Point(GlobalProfile.Grider(region.Location.X), GlobalProfile.Grider(region.Bottom + 4 - (this.CurrentContext.Offset.Y + this.CurrentContext.CollapsedHeight)));

            CreateRegions(new[] { result }, false, LocationCorrectionMode.CorrectOriginal);
        }

        /// <summary>
        /// Search for global definitions for the full worksheet
        /// </summary>
        public List<Definition> GetPreviouslyDefinedParams()
        {
            // The target is the current region, or else the first visible region at or after the
            // pointer in reading order. With no target, the enumeration below runs through all
            // regions.
            RegionBase what = null;

            if (!HasCurrentRegion)
            {
                var regions = GetRegionsEnumeratorInternal();
                regions.FilterInvisible = true;
                while (regions.MoveNext())
                {
                    if (regions.Current.Location.Y - regions.TopCorrection > Pointer.Location.Y ||
                        regions.Current.Location.Y - regions.TopCorrection == Pointer.Location.Y &&
                        regions.Current.Location.X >= Pointer.Location.X)
                    {
                        what = regions.Current;
                        break;
                    }
                }
            }
            else
                what = CurrentRegion;

            var evaluableRegions = GetRegionsEnumeratorInternal();
            evaluableRegions.FilterNonEvaluable = true;
            evaluableRegions.AbsoluteDefinitions = AbsoluteDefinitions;
            // Stops on the target before CreateStore, as HandlePreprocessingAction does.
            while (evaluableRegions.MoveNext())
            {
                if (evaluableRegions.Current == what)
                    break;
            }
            return evaluableRegions.CreateStore(GetEvaluationContext()).Shared;
        }

        /// <summary>
        /// Deletes an empty region and returns true. An empty translatable region first loses its
        /// current-language value; if one was removed, the region stays with its other translations
        /// and false is returned. A non-empty region only drops an empty description or area label.
        /// </summary>
        public bool TryDeleteRegionIfEmpty(RegionBase region)
        {
            if (region.IsEmpty())
            {
                if (this.Created && region is RegionTranslatable)
                {
                    // RemoveCurrentValue reports whether a value for the current language was
                    // dropped.
                    var removed = ((RegionTranslatable)region).RemoveCurrentValue();
                    this.LanguageNotifier.Restart((RegionTranslatable)region, removed);

                    if (removed)
                        return false;
                }

                this.RemoveRegions(region);

                // RequestEvaluation is called after removal when the region held values.
                if (region is RegionEvaluable && ((RegionEvaluable)region).Values.Count > 0)
                    ((RegionEvaluable)region).RequestEvaluation(true);

                if (this.Created)
                {
                    this.LanguageNotifier.Verify();
                    this.HideError();
                }

                return true;
            }
            else
            {
                if (region is RegionEvaluable && ((RegionEvaluable)region).ShowDescription && ((RegionEvaluable)region).Description.IsEmpty())
                {
                    ((RegionEvaluable)region).Description.RemoveCurrentValue();
                    region.PrePainter();
                }
                else if (region is AreaRegion && ((AreaRegion)region).LabelRegion != null && ((AreaRegion)region).LabelRegion.IsEmpty())
                {
                    ((AreaRegion)region).LabelRegion.RemoveCurrentValue();
                    region.PrePainter();
                }

                return false;
            }
        }

        /// <summary>
        /// Opens another worksheet file in place of this one. Relative names resolve against the
        /// current file's folder: "next" with the current file "dir/main" becomes "dir" plus the
        /// separator plus "next". A file that does not exist shows an error. Otherwise Clear must
        /// succeed before the file is loaded, and its home and back files are kept.
        /// </summary>
        protected override bool LinkOpener(string fileName)
        {
            if(String.IsNullOrEmpty(fileName))
                return false;

            if (!System.IO.Path.IsPathRooted(fileName))
            {
                var path = System.IO.Path.GetDirectoryName(this.Params.FileName);
                char dirSeparator = System.IO.Path.DirectorySeparatorChar;
                fileName = path + dirSeparator + fileName;
            }

            if (!System.IO.File.Exists(fileName))
            {
                MessageBox.Show(GeneralException.GetErrorText(this.SessionProfile, Errors.FileNotFound) + fileName, GlobalProfile.Info.Title);
                return false;
            }
            else
            {
                // Clear may be cancelled by the unload handler, which leaves the current sheet
                // open and returns false.
                if (!this.Clear())
                    return false;

                var context = this.GetFileContext(fileName);

                DataFiles.OpenFileType(this, context);

                this.homeFile = context.homeFile;
                this.backFile = context.backFile;

                return true;
            }
        }

        /// <summary>
        /// Unloads everything unless the OnBeforeWorksheetUnoad handler cancels. The region list
        /// itself is passed to RemoveRegions, which copies it before removing. A new HistoryManager
        /// replaces the old one and gets the same change handler.
        /// </summary>
        public bool Clear()
        {
            if (this.OnBeforeWorksheetUnoad != null)
            {
                bool cancel;
                this.OnBeforeWorksheetUnoad(this, out cancel);
                if (cancel) return false;
            }

            this.RemoveRegions(this.regions);
            this.Pointer.Location = Point.Empty;
            this.HorizontalOffset = 0;
            this.VerticalOffset = 0;
            this.Invalidate();
            if (this.Created)
                this.LanguageNotifier.Verify();
            this.History = new HistoryManager(this);
            this.History.OnWorksheetHistoryChanged += new HistoryChangedDelegate(History_OnWorksheetHistoryChanged);

            return true;
        }

        /// <summary>
        /// Every subscription here has a matching removal in DetachEvents. A handler added to one
        /// must be added to the other, or a removed region keeps its handler on this worksheet.
        /// </summary>
        void AttachEvents(RegionBase region)
        {
            if (region is RegionEvaluable)
                ((RegionEvaluable)region).EvaluationStateChanged += new RegionEvaluationStateEventHandler(this.v_SetEvaluationOnShowResult);

            region.Resized += new RegionEventHandler(this.v_OnResize);
            region.StatusChanged += new StatusEventHandler(this.v_OnStatusChanged);
            region.ProgressChanged += new ProgressEventHandler(this.v_OnProgressChanged);
            region.MenuButtonClick += new StatusEventHandler(this.v_RegionMenuButtonClick);
            region.DrawCustomLine += new NeedToDrawCustomLineEventHandler(this.v_OnDrawCustomLine);
            region.FocusChanged += new RegionEventHandler(this.v_OnFocusChanged);
            if (region is AreaRegion)
                ((AreaRegion)region).collapsedChanged += new AreaCollapseChangedEventHandler(this.v_CollapsedChanged);
            region.PaintRequested += new PaintEventHandler(this.v_OnPaintRequest);
        }

        void DetachEvents(RegionBase region)
        {
            // Unsubscribing with new delegates works because delegates with the same target and
            // method compare equal.
            if (region is RegionEvaluable)
                ((RegionEvaluable)region).EvaluationStateChanged -= new RegionEvaluationStateEventHandler(this.v_SetEvaluationOnShowResult);

            region.Resized -= new RegionEventHandler(this.v_OnResize);
            region.StatusChanged -= new StatusEventHandler(this.v_OnStatusChanged);
            region.ProgressChanged -= new ProgressEventHandler(this.v_OnProgressChanged);
            region.MenuButtonClick -= new StatusEventHandler(this.v_RegionMenuButtonClick);
            region.DrawCustomLine -= new NeedToDrawCustomLineEventHandler(this.v_OnDrawCustomLine);
            region.FocusChanged -= new RegionEventHandler(this.v_OnFocusChanged);
            if (region is AreaRegion)
                ((AreaRegion)region).collapsedChanged -= new AreaCollapseChangedEventHandler(this.v_CollapsedChanged);
            region.PaintRequested -= new PaintEventHandler(this.v_OnPaintRequest);
        }

        /// <summary>
        /// Wires a region into the worksheet: handlers, IntelliSense and language tracking, history
        /// registration and Parent. The region is added to the list and laid out only the first
        /// time; outside batch mode the list is re-sorted and the worksheet resized at once.
        /// makeCurrent focuses and scrolls to it, and OnRegionCreated fires last.
        /// </summary>
        void ElementCreater(RegionBase region, bool makeCurrent, bool batchProcessing, bool invalidateRequired = true)
        {
            // Checked before anything else, so a region already in the list is wired again but not
            // added or laid out again.
            bool regRegions = !this.regions.Contains(region);

            this.AttachEvents(region);
            this.OnAttachEventHelper(region);
            if (region is RegionEvaluable)
                this.IntelliSense.AttachEvent((RegionEvaluable)region);
            if (this.Created && region is RegionTranslatable)
                this.LanguageNotifier.AttachEvent((RegionTranslatable)region);

            this.History.RegisterRegion(region, makeCurrent);
            region.Parent = this;
            if (regRegions)
            {
                this.regions.Add(region);
                if (!batchProcessing)
                {
                    this.regions.Sort();
                    this.WorksheetResizer();
                }
                region.InitLayout();
            }

            if (invalidateRequired)
                region.Invalidate();

            if (makeCurrent)
            {
                region.Focused = true;
                this.ScrollToRegion(region, false);
            }

            if (this.OnRegionCreated != null)
                this.OnRegionCreated(region);
        }

        #region Evaluation worker

        /// <summary>
        /// Starts a background evaluation of regions from startIndex to endIndex. It does nothing
        /// while a run is active, outside Editable, or for a bad range: startIndex must lie between
        /// 0 and the region count, and endIndex must not be below it. Status becomes Calculation
        /// before the thread starts.
        /// </summary>
        public void StartEvaluation(int startIndex = 0, int endIndex = int.MaxValue, bool withTests = true, bool withDebug = false)
        {
            if (this.evalThread != null || this.Status != WorksheetEditStatus.Editable ||
                startIndex > this.regions.Count || startIndex < 0 || endIndex < startIndex)
                return;

            this.evalStartIndex = startIndex;
            this.evalEndIndex = endIndex;
            this.evalWithTests = withTests;
            this.evalWithDebug = withDebug;
            // Created before the thread starts, so a stop or a breakpoint right after this call
            // reaches the run.
            this.evalContext = this.GetEvaluationContext();

            this.Status = WorksheetEditStatus.Calculation;

            // The thread name comes from WorkingThread.Register, which EvaluationOnEval balances
            // with Unregister. As a background thread, it does not keep the process alive.
            this.evalThread = 
                new Thread(StartEvaluationWorker)
                {
                    Name = TalviMex.Math.WorkingThread.Register(),
                    IsBackground = true
                };
            this.evalWatch.Reset();
            this.evalWatch.Start();

            this.evalThread.Start();
        }

        /// <summary>
        /// Starts evaluation and waits until it completes or the time limit is exceeded
        /// </summary>
        public bool StartEvaluationAndWait(int startIndex = 0, int endIndex = int.MaxValue, bool withTests = true, int maxTimeMs = 3000, int sleepTimeMs = 10, bool withDebug = false)
        {
            // Polls every sleepTimeMs until the run ends. Past maxTimeMs it requests termination,
            // aborts the thread once and keeps polling until the thread is gone. With the
            // defaults, that is up to about 300 polls before the abort.
            StartEvaluation(startIndex, endIndex, withTests, withDebug);

            bool waitForSuccess = true;

            // evalThread is set to null by EvaluationOnEval when the run ends, which also ends
            // this loop. It is read once per pass, as the worker may clear it at any time.
            while (this.Status == WorksheetEditStatus.Calculation && this.evalThread is Thread thread && thread.IsAlive)
            {
                if (waitForSuccess && this.evalWatch.ElapsedMilliseconds >= maxTimeMs)
                {
                    waitForSuccess = false;

                    SetDebuggerMode(DebuggerMode.TerminateExecution);
                    thread.Abort("Max evaluation time exceeded.");
                }

                Thread.Sleep(sleepTimeMs);
            }

            // A timed-out run is finalized with "abort" and reported as false.
            if (!waitForSuccess)
            {
                this.EvaluationOnEval("abort");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Stops a run in two stages. The first call sets TerminateNext, resuming a suspended
        /// thread, and returns true. A later call, with TerminateNext already set, finalizes at
        /// once if the thread is gone; otherwise it requests an abort once and returns false.
        /// </summary>
        public bool TryAbortEvaluation()
        {
            if (this.evalThread == null)
                return true;

            if (this.evalContext.TerminateNext)
            {
                if (this.evalThread == null || !this.evalThread.IsAlive)
                {
                    EvaluationOnEval("abort");
                    return true;
                }
                else
                {
                    if (((this.evalThread.ThreadState & System.Threading.ThreadState.AbortRequested) != System.Threading.ThreadState.AbortRequested))
                    {
                        this.evalThread.Abort("Evaluation aborted manually.");
                    }
                    return false;
                }
            }

            if ((this.evalThread.ThreadState & System.Threading.ThreadState.Suspended) == System.Threading.ThreadState.Suspended)
                this.evalThread.Resume();

            this.SetDebuggerMode(DebuggerMode.TerminateExecution);
            return true;
        }

        /// <summary>
        /// TerminateExecution and BreakOnNextEvaluationStep each set their own flag; any other mode
        /// clears both.
        /// </summary>
        public void SetDebuggerMode(DebuggerMode mode)
        {
            if (this.evalContext == null) return;

            this.evalContext.TerminateNext = mode == DebuggerMode.TerminateExecution;
            this.evalContext.BreakNext = mode == DebuggerMode.BreakOnNextEvaluationStep;
        }

        /// <summary>
        /// Runs on the evaluation thread with the evalContext that StartEvaluation created.
        /// </summary>
        void StartEvaluationWorker()
        {
            // The whole run happens in one history transaction created with true, unlike the edit
            // transactions. Handlers are attached to the context before ReEvaluate, with data
            // tracing only in debug runs.
            using (this.History.CreateTransaction(true))
            {
                if (evalWithDebug)
                    evalContext.OnDataTrace += new TraceEvaluationData(this.EvaluationOnDataTrace);
                evalContext.OnDebugStart += new DebugOccuredEventHandler(this.EvaluationOnDebugStart);
                evalContext.OnEvaluation += new EvaluationEventHandler(this.EvaluationOnEval);
                evalContext.OnErrorState += new RegionEvaluationStateEventHandler(EvalContext_OnErrorState);
                evalContext.OnProgressChanged += new ProgressEventHandler(v_OnProgressChanged);

                Evaluation.ReEvaluate(this.regions, this.AbsoluteDefinitions, evalStartIndex, evalEndIndex, evalWithTests, this.SessionProfile, evalContext);
            }
        }

        /// <summary>
        /// BreakNext follows evalWithDebug, so a context made while a debug run is set up starts
        /// with BreakNext set. CreateStore, HandlePreprocessingAction and
        /// GetPreviouslyDefinedParams also take contexts from here.
        /// </summary>
        public EvaluationContext GetEvaluationContext()
        {
            var ctx = new EvaluationContext(this.SessionProfile, this.Params);
            ctx.BreakNext = evalWithDebug;

            return ctx;
        }

        public Store CreateStore()
        {
            return this.GetEvaluationContext().CreateStore();
        }

        #region Events

        void EvaluationOnDataTrace(string message, Store store)
        {
            if (this.OnDataTrace != null)
                this.OnDataTrace(message, store);
        }

        void EvaluationOnDebugStart(Store context, Entry entry)
        {
            if (this.OnDebugStart != null)
                this.OnDebugStart(context, entry);
        }

        /// <summary>
        /// Marshals to the control's thread and refreshes the scroll bar bookmarks.
        /// </summary>
        private void EvalContext_OnErrorState(RegionEvaluable region, bool state)
        {
            if (InvokeRequired)
            {
                RegionEvaluationStateEventHandler d = new RegionEvaluationStateEventHandler(this.EvalContext_OnErrorState);
                this.Invoke(d, new object[] { region, state });
                return;
            }

            UpdateScrollBarBookmarks();
        }

        /// <summary>
        /// Ends a run on the control's thread. It stops the watch, unregisters the worker thread,
        /// clears the thread and context, resets the range and flags, and returns to Editable. It
        /// is called through the context's OnEvaluation event and by the abort paths.
        /// </summary>
        void EvaluationOnEval(string action)
        {
            if (this.InvokeRequired)
            {
                EvaluationEndDelegate d = new EvaluationEndDelegate(this.EvaluationOnEval);
                this.Invoke(d, new object[] { action });
                return;
            }

            this.evalWatch.Stop();

            TalviMex.Math.WorkingThread.Unregister();
            this.evalThread = null;
            this.evalContext = null;
            evalStartIndex = -1;
            evalEndIndex = -1;
            evalWithTests = false;
            evalWithDebug = false;
            this.Status = WorksheetEditStatus.Editable;

            UpdateScrollBarBookmarks();
        }

        #endregion

        #endregion

        #region Events delegates evokers

        /// <summary>
        /// Passes the request to the host without marshalling. A handler may set password, which
        /// goes back to the area by reference.
        /// </summary>
        void v_CollapsedChanged(AreaRegion sender, ref string password)
        {
            if (this.OnPasswordRequest != null)
                this.OnPasswordRequest(this, ref password);
        }

        void v_OnStatusChanged(RegionBase region, string message)
        {
            if (this.InvokeRequired)
            {
                StatusEventHandler d = new StatusEventHandler(this.v_OnStatusChanged);
                this.Invoke(d, new object[] { region, message });
                return;
            }

            if (this.OnStatusChanged != null)
                this.OnStatusChanged(region, message);
        }

        /// <summary>
        /// Forwards progress to OnProgressChanged on the control's thread. CreateRegions and the
        /// evaluation context also subscribe to it.
        /// </summary>
        internal void v_OnProgressChanged(RegionBase region, string message, int current, int count, Stopwatch watch)
        {
            if (this.InvokeRequired)
            {
                ProgressEventHandler d = new ProgressEventHandler(this.v_OnProgressChanged);
                this.Invoke(d, new object[] { region, message, current, count, watch });
                return;
            }

            if (this.OnProgressChanged != null)
                this.OnProgressChanged(region, message, current, count, watch);
        }

        /// <summary>
        /// Regions that are not ready to repaint are ignored before any marshalling.
        /// </summary>
        void v_OnResize(RegionBase sender)
        {
            if (!sender.ReadyToInvalidate)
                return;

            if (this.InvokeRequired)
            {
                SingleRegionDelegate d = new SingleRegionDelegate(this.v_OnResize);
                this.Invoke(d, new object[] { sender });
                return;
            }

            this.WorksheetResizer(sender);
        }

        /// <summary>
        /// Keeps the worksheet's current region in step with region focus. When the current region
        /// loses focus in the primary view, the pointer goes to its bottom-left corner in visible
        /// coordinates and focus is cleared. Gaining focus makes the region current, with the
        /// pointer at the same corner. Translatable regions restart language tracking unless the
        /// worksheet is read-only.
        /// </summary>
        void v_OnFocusChanged(RegionBase sender)
        {
            if (this.InvokeRequired)
            {
                SingleRegionDelegate d = new SingleRegionDelegate(this.v_OnFocusChanged);
                this.Invoke(d, new object[] { sender });
                return;
            }

            if (!sender.Focused)
            {
                if (this.HasCurrentRegion && this.CurrentRegion == sender)
                    if (this.IsPrimaryView)
                    {
                        int x = GlobalProfile.Grider(this.CurrentRegion.Location.X);
                        int y = GlobalProfile.Grider(this.CurrentRegion.Bottom);
                        this.CurrentRegion = null;
                        this.Pointer.Location = new Point(x, y - this.CurrentContext.CollapsedHeight);
                        this.FocusRegion();
                    }
            }
            else
            {
                this.FocusRegion(sender);
                int x = GlobalProfile.Grider(sender.Location.X);
                int y = GlobalProfile.Grider(sender.Bottom);
                this.Pointer.Location = new Point(x, y - this.CurrentContext.CollapsedHeight);
            }

            if (this.Created && this.Status != WorksheetEditStatus.ReadOnly && sender is RegionTranslatable)
                this.LanguageNotifier.Restart((RegionTranslatable)sender, sender.Focused);
        }

        /// <summary>
        /// Converts a region's repaint rectangle to control coordinates with the page offset and
        /// collapsed height, adding one pixel on each side. Example: (10,20,30,40) with xBar 5,
        /// yBar 8 and no offset or collapse repaints (4,11,32,42).
        /// </summary>
        void v_OnPaintRequest(RegionBase sender, Rectangle e)
        {
            if (this.InvokeRequired)
            {
                RegionRepaintDelegate d = new RegionRepaintDelegate(this.v_OnPaintRequest);
                this.Invoke(d, new object[] { sender, e });
                return;
            }

            LocationContext ctx;
            if (sender.Focused)
                ctx = this.CurrentContext;
            else
                ctx = this.GetLocationContext(sender);

            int x = e.X - this.xBar + ctx.Offset.X - 1;
            int y = e.Y - this.yBar + ctx.Offset.Y - ctx.CollapsedHeight - 1;
            this.Invalidate(x, y, e.Width + 2, e.Height + 2, true);
        }

        void v_RegionMenuButtonClick(RegionBase region, string message)
        {
            if (this.InvokeRequired)
            {
                StatusEventHandler d = new StatusEventHandler(this.v_RegionMenuButtonClick);
                this.Invoke(d, new object[] { region, message });
                return;
            }

            if (this.OnMenuButtonEmulated != null)
                this.OnMenuButtonEmulated(region, message);
        }

        /// <summary>
        /// Marks the region as in evaluation or not, on the control's thread.
        /// </summary>
        void v_SetEvaluationOnShowResult(RegionEvaluable sender, bool state)
        {
            if (this.InvokeRequired)
            {
                EvaluationStateDelegate d = new EvaluationStateDelegate(this.v_SetEvaluationOnShowResult);
                this.Invoke(d, new object[] { sender, state });
                return;
            }
            sender.InEvaluation = state;
        }

        /// <summary>
        /// Queues the line with width 1 whatever the pen's width; only the pen's colour is kept.
        /// </summary>
        void v_OnDrawCustomLine(PaintEventArgs e, Pen pen, int x1, int y1, int x2, int y2)
        {
            this.linesToDraw.Add(new CustomLine(pen.Color, 1, x1, y1, x2, y2));
        }

        #endregion

        /// <summary>
        /// Toggles a letter between Latin and Greek through a fixed two-way table, keeping case:
        /// 'b' gives 'β' and 'B' gives 'Β'. Uppercase 'J' and 'ϑ' swap directly. A character not in
        /// the table comes back lowercased, so a digit is unchanged.
        /// </summary>
        static char ToGreek(char value)
        {
            bool lower = Char.IsLower(value);

            if (value == 'J')
                return 'ϑ';
            if (value == 'ϑ')
                return 'J';

            value = value.ToString().ToLower()[0];
            switch (value)
            {
                case 'a': value = 'α'; break;
                case 'α': value = 'a'; break;
                case 'b': value = 'β'; break;
                case 'β': value = 'b'; break;
                case 'c': value = 'χ'; break;
                case 'χ': value = 'c'; break;
                case 'd': value = 'δ'; break;
                case 'δ': value = 'd'; break;
                case 'e': value = 'ε'; break;
                case 'ε': value = 'e'; break;
                case 'f': value = 'φ'; break;
                case 'φ': value = 'f'; break;
                case 'g': value = 'γ'; break;
                case 'γ': value = 'g'; break;
                case 'h': value = 'η'; break;
                case 'η': value = 'h'; break;
                case 'i': value = 'ι'; break;
                case 'ι': value = 'i'; break;
                case 'j': value = 'ϕ'; break;
                case 'ϕ': value = 'j'; break;
                case 'k': value = 'κ'; break;
                case 'κ': value = 'k'; break;
                case 'l': value = 'λ'; break;
                case 'λ': value = 'l'; break;
                case 'm': value = 'μ'; break;
                case 'μ': value = 'm'; break;
                case 'n': value = 'ν'; break;
                case 'ν': value = 'n'; break;
                case 'o': value = 'ο'; break;
                case 'ο': value = 'o'; break;
                case 'p': value = 'π'; break;
                case 'π': value = 'p'; break;
                case 'q': value = 'θ'; break;
                case 'θ': value = 'q'; break;
                case 'r': value = 'ρ'; break;
                case 'ρ': value = 'r'; break;
                case 's': value = 'σ'; break;
                case 'σ': value = 's'; break;
                case 't': value = 'τ'; break;
                case 'τ': value = 't'; break;
                case 'u': value = 'υ'; break;
                case 'υ': value = 'u'; break;
                case 'v': value = 'ϖ'; break;
                case 'ϖ': value = 'v'; break;
                case 'w': value = 'ω'; break;
                case 'ω': value = 'w'; break;
                case 'x': value = 'ξ'; break;
                case 'ξ': value = 'x'; break;
                case 'y': value = 'ψ'; break;
                case 'ψ': value = 'y'; break;
                case 'z': value = 'ζ'; break;
                case 'ζ': value = 'z'; break;
                default:
                    return value;
            }

            return lower ? value : Char.ToUpper(value);
        }

        /// <summary>
        /// Built once. If the built-in math and area region plugins are not installed, they are
        /// created, initialized and added, math first and area last; then all plugins implementing
        /// IPluginCustomRegion are cached. Later changes to the plugin list show only after
        /// ResetCustomRegionPlugins.
        /// </summary>
        public static IEnumerable<PluginInfo> CustomRegionPlugins
        {
            get
            {
                if (customRegionPlugins == null)
                {
                    // Each built-in plugin is added only when no plugin with its Guid is
                    // installed.
                    if (!PluginsManager.IsPluginInstalled(new Guid("02F1AB51-215B-466E-A74D-5D8B1CF85E8D")))
                    {
                        var mathPlugin = new MathImpl();
                        ((IPlugin)mathPlugin).Initialize();
                        GlobalProfile.Plugins.Insert(0, new PluginInfo(mathPlugin, new AssemblyInfo("Math Region", "Extends TalviMex Studio with a Math Region. Provides an ability to work with math expressions inside the Worksheet.", "Example Author (http://author.example/)", GlobalProfile.Info.Version, new Guid("02F1AB51-215B-466E-A74D-5D8B1CF85E8D")), ""));
                    }
                    if (!PluginsManager.IsPluginInstalled(new Guid("4974B228-4974-44cf-8274-BF2936B4A766")))
                    {
                        var areaPlugin = new AreaImpl();
                        ((IPlugin)areaPlugin).Initialize();
                        GlobalProfile.Plugins.Add(new PluginInfo(areaPlugin, new AssemblyInfo("Area Region", "Extends TalviMex Studio with an Area Region. Provides an ability to work with collapsed areas inside the Worksheet.", "Example Author (http://author.example/)", GlobalProfile.Info.Version, new Guid("4974B228-4974-44cf-8274-BF2936B4A766")), ""));
                    }

                    customRegionPlugins = new List<PluginInfo>(GlobalProfile.Plugins.Count);

                    foreach (PluginInfo plugin in GlobalProfile.Plugins)
                        if (plugin.Plugin is IPluginCustomRegion)
                            customRegionPlugins.Add(plugin);
                }

                return customRegionPlugins;
            }
        }

        public static void ResetCustomRegionPlugins()
        {
            customRegionPlugins = null;
        }

        /// <summary>
        /// The first enabled plugin whose tag equals tagName, compared with case, creates a new
        /// region for the session. Returns false with null when none matches.
        /// </summary>
        public static bool TryGetRegionByTagName(SessionProfile sessionProfile, string tagName, out RegionBase region)
        {
            foreach (var plugin in Worksheet.CustomRegionPlugins)
            {
                if (plugin.Enabled && ((IPluginCustomRegion)plugin.Plugin).TagName == tagName)
                {
                    region = ((IPluginCustomRegion)plugin.Plugin).CreateNew(sessionProfile);
                    return true;
                }
            }

            region = null;
            return false;
        }

        /// <summary>
        /// Lower-cased type name without "region" and without the namespace. Example:
        /// TalviMex.Control.MathRegion gives "math".
        /// </summary>
        public static string AssemblyFileName(RegionBase obj)
        {
            // Lower-casing comes before the replacement, so "Region" in any case is removed, also
            // in the namespace part that is then cut off.
            string result = obj.GetType().ToString().ToLower().Replace("region", "");

            int lastDotIndex = result.LastIndexOf('.');
            if (lastDotIndex != -1)
                return result.Substring(lastDotIndex + 1);
            else
                return result;
        }

        /// <summary>
        /// Orders the corners, taking x1, x2, y1, y2 in that order. When a pair is reversed, the
        /// larger value is increased by one: x1 5 and x2 2 give X 2 and width 4, while x1 2 and x2
        /// 5 give width 3.
        /// </summary>
        public static Rectangle NormalizeRectangle(int x1, int x2, int y1, int y2)
        {
            // by X
            int minX;
            int maxX;
            if (x1 > x2)
            {
                minX = x2;
                maxX = x1 + 1;
            }
            else
            {
                minX = x1;
                maxX = x2;
            }

            // by Y
            int minY;
            int maxY;
            if (y1 > y2)
            {
                minY = y2;
                maxY = y1 + 1;
            }
            else
            {
                minY = y1;
                maxY = y2;
            }

            return new Rectangle(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Opens file into target with the UI suppressed, records the regions as clones, evaluates
        /// again and compares with the clones. It fails at the first difference in region count, in
        /// error id, or, for math regions, in term text. An open error or a plug-in request is
        /// written to msg and cancels the load. Uses of a one-argument random function only add a
        /// warning, and a one-argument time call skips the content check of that region.
        /// </summary>
        public static bool Test(Worksheet target, string file, int maxEvaluationTime, out string msg)
        {
            var res = new StringBuilder();

            target.Params.AutoEvaluation = false;

            var context = new FileContext(target.SessionProfile, file);
            context.SuppressUI = true;
            context.ErrorOccured += new TalviMex.Manager.ErrorOccuredEventHandler(
                (ActionContext ctx, string errMsg) => { res.AppendLine("Error: Cannot open file."); ctx.Cancel = true; });
            context.PluginsRequested += new PluginsRequestEventHandler(
                (ActionContext ctx) => { res.AppendLine($"Error: Plug-in requested."); ctx.Cancel = true; });

            if (!DataFiles.OpenFileType(target, context))
            {
                res.AppendLine("Error: Message generated when opening file.");
                msg = res.ToString();
                return false;
            }

            var regions = target.GetRegionsEnumerator();
            // Indexed by region index, so the clones can be compared by position after the run.
            var clonedRegions = new RegionBase[regions.LastIndex + 1];
            while (regions.MoveNext())
                clonedRegions[regions.CurrentIndex] = regions.Current.Clone();

            // StartEvaluation refuses to run outside Editable, so the status is set first. The
            // wait's result is not checked, so a timed-out run is still compared.
            target.Status = WorksheetEditStatus.Editable;
            target.StartEvaluationAndWait(0, int.MaxValue, true, maxEvaluationTime);

            regions = target.GetRegionsEnumerator();
            // Counts are compared before contents, since clones are matched by index.
            if(clonedRegions.Length != regions.LastIndex + 1)
            {
                res.AppendLine($"Error: Different number of regions detected. " +
                    $"Expected: {clonedRegions.Length}, actual: {regions.LastIndex + 1}.");
                msg = res.ToString();
                return false;
            }

            while (regions.MoveNext())
            {
                if(regions.Current is MathRegion)
                {
                    var origin = (RegionEvaluable)clonedRegions[regions.CurrentIndex];
                    var modified = (RegionEvaluable)regions.Current;

                    if(origin.ErrorId != modified.ErrorId)
                    {
                        res.AppendLine($"Error: Region (#{regions.CurrentIndex}) error differs. " +
                            $"Expected: {origin.ErrorId}, actual: {modified.ErrorId}.");
                        msg = res.ToString();
                        return false;
                    }

                    bool skip = false;
                    // The scan stops at the first time call; random calls before it still add
                    // warnings.
                    for (int i = 0; !skip && i < origin.Terms.Length; i++)
                    {
                        if(origin.Terms[i].Type == TermType.FunctionCall &&
                            origin.Terms[i].ArgsCount == 1 &&
                            Functions.Random.Equals(origin.Terms[i].Text, StringComparison.InvariantCultureIgnoreCase))
                        {
                            res.AppendLine($"Warning: Usage of {origin.Terms[i].Text}(1) function detected (Region #{regions.CurrentIndex}). It may not be possible to verify worksheet properly.");
                        }
                        else if (origin.Terms[i].Type == TermType.FunctionCall &&
                            origin.Terms[i].ArgsCount == 1 &&
                            origin.Terms[i].Text == "time")
                        {
                            skip = true;
                        }
                    }

                    if (skip)
                        res.AppendLine($"Warning: Usage of time(1) function detected. Verification of Region (#{regions.CurrentIndex}) skipped.");
                    else
                    {
                        // Content is compared as the text produced by TermsConverter.
                        string oldExpr = TermsConverter.ToString(origin.Terms);
                        string newExpr = TermsConverter.ToString(modified.Terms);

                        if(oldExpr != newExpr)
                        {
                            res.AppendLine($"Error: Region (#{regions.CurrentIndex}) content differs. " +
                                $"Expected: {oldExpr}, actual: {newExpr}.");
                            msg = res.ToString();
                            return false;
                        }
                    }
                }
                else if(regions.Current is RegionEvaluable)
                {
                    var origin = (RegionEvaluable)clonedRegions[regions.CurrentIndex];
                    var modified = (RegionEvaluable)regions.Current;

                    if (origin.ErrorId != modified.ErrorId)
                    {
                        res.AppendLine($"Error: Region (#{regions.CurrentIndex}) error differs. " +
                            $"Expected: {origin.ErrorId}, actual: {modified.ErrorId}.");
                        msg = res.ToString();
                        return false;
                    }
                }
            }

            msg = res.ToString();
            return true;
        }
    }
}
