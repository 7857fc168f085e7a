/*
 * Draws and drives a horizontal divider region on a worksheet that can start a collapsible area,
 * carry a title and be locked by a password. AreaRegion keeps its own collapse, password and
 * evaluable state. It hands title text, clipboard work, and mouse and key input over the title
 * band to a separate label region that Worksheet finds by the tag "text". Keyboard, mouse and
 * history toggles all go through Collapse, which clears the parent's selection, asks
 * collapsedChanged handlers for a password when a locked area is expanded, and then has the parent
 * resize, restart its search and repaint.
 */
namespace TalviMex.Control
{
using System;
using System.Drawing;
using System.Xml;

using TalviMex.Manager;
using SolidBrush = TalviMex.Manager.SolidBrush;
using TalviMex.Math;



public class AreaRegion : RegionBase
{
    #region Fields
    /// <summary>
    /// Top areas draw the expand/collapse box and react to Ctrl or Shift plus Enter and to clicks
    /// on the box. Top or Single areas show the title and route pointer input over it to the label
    /// region.
    /// </summary>
    public bool Top;
    public bool Single;
    /// <summary>
    /// Written directly by the copy constructor and CloneProtected, which records no history; the
    /// Collapsed property is the path that records a history step.
    /// </summary>
    internal bool collapsed;
    internal bool evaluable;
    /// <summary>
    /// Empty means unlocked; any non-empty value makes Collapse demand a matching entry before the
    /// area expands.
    /// </summary>
    string password;
    /// <summary>
    /// Stays null when no "text" region is found. Every member that uses it checks for null first
    /// and then skips the title work or falls back to the base region.
    /// </summary>
    public RegionTranslatable LabelRegion;
    #endregion
    #region Properties

    public override Point Location
    {
        get { return base.Location; }
        set
        {
            // A move along the same row goes to ChangeLocation, and only when X really differs.
            // Any change of Y goes to the base setter, and an identical point does nothing.
            if (value.Y == Location.Y)
            {
                if (value.X != Location.X)
                    ChangeLocation(value);
            }
            else
                base.Location = value;
        }
    }

    public bool Collapsed
    {
        get { return collapsed; }
        // Private, so other classes toggle the state through Collapse or by setting Password. A
        // history step is recorded only on a real change.
        private set
        {
            if (collapsed == value)
                return;

            collapsed = value;

            CreateHistoryStep("collapsed");
        }
    }

    public string Password
    {
        get { return password; }
        set
        {
            if (password == value)
                return;

            // Locking an area also collapses it, and that happens first, so the "collapsed"
            // history step comes before the "password" step. Clearing the password leaves the area
            // collapsed.
            if (!string.IsNullOrEmpty(value))
                Collapsed = true;

            password = value;
            Invalidate();
            CreateHistoryStep("password");
        }
    }

    public bool Evaluable
    {
        get { return evaluable; }
        // Only repaints, because the not-evaluable marker is drawn in OnPaint; unlike the other
        // setters it records no history step.
        set { if (evaluable != value) { evaluable = value; Invalidate(); } }
    }

    public override bool Focused
    {
        get { return base.Focused; }
        set
        {
            // The label's focus follows the area's focus, which is what lets OnCommandSend route
            // keys to the title.
            if (LabelRegion != null) LabelRegion.Focused = value;
            base.Focused = value;
        }
    }

    public string Label
    {
        get { return LabelRegion != null ? LabelRegion.ToString() : String.Empty; }
        set
        {
            // With no label region the new title is dropped. An unchanged text skips the update,
            // the repaint and the history step.
            if (LabelRegion == null || LabelRegion.ToString() == value)
                return;
            LabelRegion.SetTranslationValue(value);
            LabelRegion.SetCurrentValue();
            Invalidate();
            CreateHistoryStep("label");
        }
    }

    #endregion
    #region Constructors
    public AreaRegion(SessionProfile sessionProfile)
        : base(sessionProfile)
    {
        password = String.Empty;
        evaluable = true;
        Top = false;
        collapsed = false;
        Single = false;
        Init();

    }
    public AreaRegion(AreaRegion value)
        : base(value)
    {
        password = value.password;
        evaluable = value.evaluable;
        Top = value.Top;
        collapsed = value.collapsed;
        Single = value.Single;
        // Init looks up a label region for the copy, and the source's title text is then written
        // into it, so the copy shows the same label.
        Init();

        if (LabelRegion != null)
        {
            LabelRegion.SetTranslationValue(value.Label);
            LabelRegion.SetCurrentValue();
        }
    }
    void Init()
    {
        TagName = "area";
        // The title is a "text" region from its plug-in, as a note is (CreateDescription).
        RegionBase label;
        if (Worksheet.TryGetRegionByTagName(SessionProfile, "text", out label))
            LabelRegion = label as RegionTranslatable;
    }

    internal event AreaCollapseChangedEventHandler collapsedChanged;

    #endregion
    #region Methods
    public override void InitLayout()
    {
        if (Parent != null)
        {
            // The area spans the parent's full width, is 17 scaled units high and is pinned to the
            // left edge. The new Location keeps Y, so it takes the override's ChangeLocation
            // branch when X was not already 0.
            Size = new Size(Parent.Width, GlobalProfile.ScreenFactorAccept(17));
            Location = new Point(0, Location.Y);
        }

        base.InitLayout();
    }

    public override void OnCommandSend(string value)
    {
        // On a top area, Ctrl or Shift with Enter (sent as "\r" or "ENTER") toggles collapse and
        // the command goes no further. Other commands go to the label while it has focus, and to
        // the base region otherwise.
        if (Top && (GlobalProfile.IsCtrlKeyPressed || GlobalProfile.IsShiftKeyPressed))
            switch (value)
            {
                case "\r":
                case "ENTER":
                    Collapse(!collapsed);
                    return;
            }

        if (LabelRegion != null && LabelRegion.Focused)
            LabelRegion.OnCommandSend(value);
        else
            base.OnCommandSend(value);
    }
    public override void OnMouseDown(MouseEventArgs e)
    {
        // The first click focuses both the label and the area, then repaints.
        if (!Focused)
        {
            if (LabelRegion != null)
                LabelRegion.Focused = true;
            Focused = true;
            Invalidate();
        }

        if (Top || Single)
        {
            // The title band runs from 20 scaled units to 20 plus the label's width. Inside it,
            // the event is passed on with X shifted into the label's own coordinates.
            if (LabelRegion != null
                && (e.X > GlobalProfile.ScreenFactorAccept(20)) && (e.X < GlobalProfile.ScreenFactorAccept(20) + LabelRegion.Size.Width))
                LabelRegion.OnMouseDown(GenerateMEAForTitle(e));
        }
    }
    public override void OnMouseMove(MouseEventArgs e)
    {
        if (Top || Single)
        {
            if (LabelRegion != null
                && (e.X > GlobalProfile.ScreenFactorAccept(20)) && (e.X < GlobalProfile.ScreenFactorAccept(20) + LabelRegion.Size.Width))
                LabelRegion.OnMouseMove(GenerateMEAForTitle(e));
        }

        // Runs after any forwarding to the label, whether or not the pointer is over the title.
        base.OnMouseMove(e);
    }
    public override void OnMouseUp(MouseEventArgs e)
    {
        if (Top || Single)
        {
            // The collapse box covers X from just past 1 to 10 scaled units and reacts only on top
            // areas. A release there toggles collapse and is not passed to the label. Example at
            // factor 1 with a 100-wide label: X 5 toggles, X 60 reaches the label as X 40, and X
            // 130 reaches only the base handler.
            if (Top && e.X > 1 && e.X < GlobalProfile.ScreenFactorAccept(10))
                Collapse(!collapsed);
            else if (LabelRegion != null
                && (e.X > GlobalProfile.ScreenFactorAccept(20)) && (e.X < GlobalProfile.ScreenFactorAccept(20) + LabelRegion.Size.Width))
                LabelRegion.OnMouseUp(GenerateMEAForTitle(e));
        }

        base.OnMouseUp(e);
    }

    public override CursorType GetCursorType(MouseEventArgs e)
    {
        // Over the title band the label decides the cursor; elsewhere the base region does.
        if (Top || Single)
        {
            if (LabelRegion != null
                && (e.X > GlobalProfile.ScreenFactorAccept(20)) && (e.X < GlobalProfile.ScreenFactorAccept(20) + LabelRegion.Size.Width))
                return LabelRegion.GetCursorType(GenerateMEAForTitle(e));
        }

        return base.GetCursorType(e);
    }

    static MouseEventArgs GenerateMEAForTitle(MouseEventArgs e)
    {
        // Example at factor 1: a press at X 50 reaches the label at X 30. Y, button, clicks and
        // delta are kept.
        return new MouseEventArgs(e.Button, e.Clicks, e.X - GlobalProfile.ScreenFactorAccept(20), e.Y, e.Delta);
    }

    public override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int j = 0;

        // The top marker is an 8 by 8 box. The horizontal stroke is always drawn and the vertical
        // one is added when collapsed, so it reads as minus when expanded and plus when collapsed.
        if (Top)
        {
            e.Graphics.DrawRectangle(pen[j], e.ClipRectangle.X, e.ClipRectangle.Y, GlobalProfile.ScreenFactorAccept(8), GlobalProfile.ScreenFactorAccept(8));

            // A locked area gets a filled box, and j switches the following strokes to pen[1] over
            // the fill.
            if (!String.IsNullOrEmpty(password))
            {
                e.Graphics.FillRectangle(brush[j], e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(1), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(1), GlobalProfile.ScreenFactorAccept(7), GlobalProfile.ScreenFactorAccept(7));
                j = 1;
            }

            if (collapsed)
                e.Graphics.DrawLine(pen[j], e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(2), e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(6));

            e.Graphics.DrawLine(pen[j], e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(2), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(6), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4));
        }
        else
        {
            // Non-top areas draw a short tick over the first 20 scaled units instead of the box.
            e.Graphics.DrawLine(pen[j], e.ClipRectangle.X,
                e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(20), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4));
        }

        // The title is painted when it has text, or while the area is focused even when the title
        // is empty. It starts 20 scaled units in, and the divider line is split around it.
        if ((Top || Single) && LabelRegion != null && (!String.IsNullOrEmpty(LabelRegion.ToString()) || Focused))
        {
            var titleArgs = new PaintEventArgs(e.Graphics, new Rectangle(
                e.ClipRectangle.Left + GlobalProfile.ScreenFactorAccept(20),
                e.ClipRectangle.Y - GlobalProfile.ScreenFactorAccept(2),
                LabelRegion.Size.Width - GlobalProfile.ScreenFactorAccept(9),
                LabelRegion.Size.Height - GlobalProfile.ScreenFactorAccept(5)));
            LabelRegion.OnPaint(titleArgs);

            e.Graphics.DrawLine(pen[0], e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(10), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.Left + GlobalProfile.ScreenFactorAccept(20), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4));
            // The right part of the line is drawn only when there is room between the title's end
            // and the right margin of 10 scaled units. Example at factor 1 with width 300 and
            // label width 100: the title ends at 112, and the line runs from 112 to 290.
            if ((e.ClipRectangle.X + Size.Width - GlobalProfile.ScreenFactorAccept(10)) > (e.ClipRectangle.Left + GlobalProfile.ScreenFactorAccept(20) + LabelRegion.Size.Width - GlobalProfile.ScreenFactorAccept(8)))
                e.Graphics.DrawLine(pen[0], e.ClipRectangle.Left + GlobalProfile.ScreenFactorAccept(20) + LabelRegion.Size.Width - GlobalProfile.ScreenFactorAccept(8), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.X + Size.Width - GlobalProfile.ScreenFactorAccept(10), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4));
        }
        else
            e.Graphics.DrawLine(pen[0], e.ClipRectangle.X + GlobalProfile.ScreenFactorAccept(10), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4), e.ClipRectangle.X + Size.Width - GlobalProfile.ScreenFactorAccept(10), e.ClipRectangle.Y + GlobalProfile.ScreenFactorAccept(4));

        // A not-evaluable area shows a 6 by 6 black square near its right end.
        if (!Evaluable)
            e.Graphics.FillRectangle(new SolidBrush(Color.Black), e.ClipRectangle.X + Size.Width - GlobalProfile.ScreenFactorAccept(12), e.ClipRectangle.Y - GlobalProfile.ScreenFactorAccept(2), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
    }
    /// <summary>
    /// Example: a collapsed area with a password, whose handler supplies the right value, expands.
    /// With no handler attached the entry stays empty, so the area stays collapsed and no error is
    /// shown.
    /// </summary>
    public void Collapse(bool collapsed)
    {
        if (Collapsed == collapsed)
            return;

        // Without a parent only the state changes: no password is asked for and no layout is
        // updated.
        if (Parent == null)
        {
            Collapsed = collapsed;
            return;
        }

        // The selection is cleared before the prompt, even when the expansion is then refused.
        Parent.SelectRegions(SelectionType.None);

        // Only expanding a locked area asks for the password. Handlers fill enteredPassword by reference.
        // A wrong entry shows an error, and an empty one counts as a silent cancel. Either way the
        // area stays collapsed.
        if (Collapsed && !String.IsNullOrEmpty(Password))
        {
            string enteredPassword = String.Empty;

            if (collapsedChanged != null)
                collapsedChanged(this, ref enteredPassword);

            if (Password != enteredPassword)
            {
                if (!String.IsNullOrEmpty(enteredPassword))
                    MessageBox.Show(SessionProfile.CurrentLanguage.StringsErrors[91]);

                return;
            }
        }

        // The state changes before the parent recomputes its size, restarts its search and
        // repaints, so those steps see the new state.
        Collapsed = collapsed;

        Parent.WorksheetResizer();

        Parent.RestartSearch(false, false);

        Parent.Invalidate();
    }

    public override HistoryStepBase GetHistoryStep()
    {
        return new HistoryStepAreaRegion(this);
    }
    public override RegionBase Clone()
    {
        return new AreaRegion(this);
    }
    /// <summary>
    /// The copy is a single, collapsed, non-top divider with a fresh random password that nobody
    /// knows, so expanding it goes through the password prompt in Collapse and never succeeds.
    /// </summary>
    public AreaRegion CloneProtected()
    {
        var ret = new AreaRegion(this);

        ret.Top = false;
        // The "N" format gives the GUID as 32 hex digits without hyphens.
        ret.password = Guid.NewGuid().ToString("N");
        ret.Single = true;
        ret.collapsed = true;
        ret.Location = Location;

        return ret;
    }

    public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
    {
        base.ToXml(writer, parsingContext);
    }
    public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
    {
        base.FromXml(reader, parsingContext);
    }

    public override bool Copy(IClipboardManager clipboard)
    {
        // Clipboard copy and paste act on the title text whenever a label region exists.
        if (LabelRegion != null)
            return LabelRegion.Copy(clipboard);

        return base.Copy(clipboard);
    }
    public override bool Paste(IClipboardManager clipboard)
    {
        if (LabelRegion != null)
            return LabelRegion.Paste(clipboard);

        return base.Paste(clipboard);
    }

    public override RegionSelectionStatus GetSelectionStatus()
    {
        // An area reports no selection status, whatever its state.
        return RegionSelectionStatus.None;
    }
    #endregion
    #region Nested types
    class HistoryStepAreaRegion : HistoryStepBase
    {
        /// <summary>
        /// The step captures only the collapse state, on top of what the base step holds.
        /// </summary>
        public bool collapsed;

        public HistoryStepAreaRegion(AreaRegion region) : base(region)
        {
            collapsed = region.collapsed;
        }

        /// <summary>
        /// Replaying goes through Collapse, so reopening a locked area from history asks for the
        /// password again and may leave it collapsed. The base step is applied afterwards.
        /// </summary>
        public override void Apply(RegionBase region)
        {
            ((AreaRegion)region).Collapse(collapsed);

            base.Apply(region);
        }

        public override bool Equals(object obj)
        {
            // Two steps differ when their collapse states differ; otherwise the base comparison
            // decides.
            if ((obj as AreaRegion.HistoryStepAreaRegion).collapsed != collapsed)
                return false;

            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    #endregion
}
}
