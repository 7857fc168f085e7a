/*
 * Adapts an Android View into a WinForms-style control. Drawing, resizing, focus, touches and keys
 * arrive as Android callbacks and are passed on to protected virtual handlers that subclasses
 * override. Touches become left-button mouse events with their own double-click detection. Key
 * codes become Keys values through two parallel tables. Shift, Ctrl and Alt are copied into static
 * GlobalProfile flags before the handlers run. ErrorControl, RichScrollBar and MessageBox keep
 * their state only in properties or the trace output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Android.Graphics;
using Android.Views;

namespace TalviMex.Manager
{
    /// <summary>
    /// An Android view that hands its host's calls on as WinForms-style events: Draw becomes
    /// OnPaintBackground and OnPaint, touches become mouse events, keys become OnKeyDown,
    /// OnKeyPress and OnKeyUp, a new size OnResize and gained focus OnGotFocus.
    /// </summary>
    public class UserControl : View
    {
        /// <summary>
        /// The time limit is compared with differences of MotionEvent.EventTime, which Android
        /// gives in milliseconds. The distance is in the pixels that GetX and GetY return.
        /// </summary>
        const int DoubleClickTime = 500, DoubleClickDistance = 4;
        /// <summary>
        /// This table and keys are parallel: entry i of one maps to entry i of the other, so both
        /// must keep the same length and order. For example, Del maps to Keys.Back and ForwardDel
        /// to Keys.Delete. The left and right modifier keys map to a single Keys value.
        /// </summary>
        static readonly Keycode[] androidKeys =
        {
            Keycode.DpadLeft, Keycode.DpadRight, Keycode.DpadUp, Keycode.DpadDown, Keycode.ForwardDel, Keycode.Del,
            Keycode.Enter, Keycode.Tab, Keycode.Space, Keycode.Escape, Keycode.PageUp, Keycode.PageDown,
            Keycode.MoveHome, Keycode.MoveEnd, Keycode.Insert, Keycode.ShiftLeft, Keycode.ShiftRight,
            Keycode.CtrlLeft, Keycode.CtrlRight, Keycode.AltLeft, Keycode.AltRight,
            Keycode.Period, Keycode.Equals, Keycode.Backslash, Keycode.Minus, Keycode.Comma,
        };
        static readonly Keys[] keys =
        {
            Keys.Left, Keys.Right, Keys.Up, Keys.Down, Keys.Delete, Keys.Back,
            Keys.Enter, Keys.Tab, Keys.Space, Keys.Escape, Keys.PageUp, Keys.PageDown,
            Keys.Home, Keys.End, Keys.Insert, Keys.ShiftKey, Keys.ShiftKey,
            Keys.ControlKey, Keys.ControlKey, Keys.Menu, Keys.Menu,
            Keys.OemPeriod, Keys.Oemplus, Keys.Oem5, Keys.OemMinus, Keys.Oemcomma,
        };

        Font font;
        /// <summary>
        /// These remember the previous press for double-click detection. clicks is the count
        /// reported on Down and repeated on Up.
        /// </summary>
        long lastDownTime = long.MinValue;
        int lastDownX, lastDownY, clicks;

        public UserControl(Android.Content.Context context) : base(context)
        {
        }

        public Size Size
        {
            // Only a setter exists. It keeps the current left and top and sets the new width and
            // height. Android then reports a changed size through OnSizeChanged, which raises
            // OnResize.
            set { Layout(this.Left, this.Top, this.Left + value.Width, this.Top + value.Height); }
        }

        public bool Focused { get { return this.IsFocused; } }

        public Font Font
        {
            // The font is created on first read and cached for the life of the view.
            get { return this.font ?? (this.font = new Font(new FontFamily("sans-serif"), 9, FontStyle.Regular)); }
        }

        /// <summary>False: no UI loop is attached to the stand-in view, so callers run on their own thread.</summary>
        public bool InvokeRequired { get { return false; } }

        public object Invoke(Delegate method, object[] args)
        {
            // The delegate runs at once on the calling thread. DynamicInvoke wraps any exception
            // it throws in a TargetInvocationException.
            return method.DynamicInvoke(args);
        }

        public void Invalidate(Rectangle rect)
        {
            // The rectangle is ignored, so the whole view is redrawn.
            Invalidate();
        }

        public bool Focus()
        {
            // Returns false when the view cannot take focus.
            return RequestFocus();
        }

        public virtual void Refresh()
        {
            Invalidate();
        }

        protected virtual void OnGotFocus(EventArgs e) { }
        protected virtual void OnResize(EventArgs e) { }
        protected virtual void OnKeyUp(KeyEventArgs e) { }
        protected virtual void OnKeyDown(KeyEventArgs e) { }
        protected virtual void OnKeyPress(KeyPressEventArgs e) { }
        protected virtual void OnPaintBackground(PaintEventArgs e) { }
        protected virtual void OnMouseDown(MouseEventArgs e) { }
        protected virtual void OnMouseMove(MouseEventArgs e) { }
        protected virtual void OnMouseUp(MouseEventArgs e) { }
        protected virtual void OnPaint(PaintEventArgs e) { }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            // The sizes are dropped; handlers read Width and Height themselves.
            OnResize(EventArgs.Empty);
        }

        protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
        {
            // Losing focus raises nothing.
            if (gainFocus)
                OnGotFocus(EventArgs.Empty);
        }

        protected override void OnDraw(Canvas canvas)
        {
            // The Graphics is disposed after both handlers. The clip is the whole view, and the
            // background is painted before the content.
            using (var graphics = new Graphics(canvas))
            {
                var e = new PaintEventArgs(graphics, new Rectangle(0, 0, this.Width, this.Height));
                OnPaintBackground(e);
                OnPaint(e);
            }
        }

        /// <summary>A touch acts as the left mouse button; a second press near the first within 500 ms is a double click.</summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            int x = (int)e.GetX(), y = (int)e.GetY();
            // Modifiers are recorded before dispatch so the handlers see the state of this event.
            SetModifiers(e.MetaState);
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    // Example: a press at 1000 ms at (10,10) followed by one at 1300 ms at (12,10)
                    // is within 500 ms and 4 px, so clicks is 2. lastDownTime is then reset, so a
                    // third quick press is not counted as another double click.
                    bool second = e.EventTime - this.lastDownTime <= DoubleClickTime &&
                        System.Math.Abs(x - this.lastDownX) <= DoubleClickDistance && System.Math.Abs(y - this.lastDownY) <= DoubleClickDistance;
                    this.clicks = second ? 2 : 1;
                    this.lastDownTime = second ? long.MinValue : e.EventTime;
                    this.lastDownX = x;
                    this.lastDownY = y;
                    OnMouseDown(new MouseEventArgs(MouseButtons.Left, this.clicks, x, y, 0));
                    break;
                case MotionEventActions.Move:
                    // Move events carry no click count. Up repeats the count of the press that
                    // began the gesture.
                    OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
                    break;
                case MotionEventActions.Up:
                    OnMouseUp(new MouseEventArgs(MouseButtons.Left, this.clicks, x, y, 0));
                    break;
            }
            // Every touch is claimed, which keeps Android sending the Move and Up events that
            // follow. Any other actions are consumed without raising anything.
            return true;
        }

        /// <summary>Raises OnKeyDown, then OnKeyPress when the key gives a character (Back, Enter, Tab and Escape give theirs).</summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            var args = GetKeyEventArgs(keyCode, e);
            OnKeyDown(args);
            // UnicodeChar is the character the key gives under the current meta state, or 0 when
            // it gives none.
            char c = (char)e.UnicodeChar;
            // As on Windows, Ctrl with a letter gives its control character and with other keys none.
            if (e.IsCtrlPressed && !e.IsAltPressed)
                c = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' ? (char)(char.ToUpperInvariant(c) - '@') : '\0';
            else if (c == 0)
                switch (args.KeyCode)
                {
                    case Keys.Back: c = '\b'; break;
                    case Keys.Enter: c = '\r'; break;
                    case Keys.Tab: c = '\t'; break;
                    case Keys.Escape: c = (char)27; break;
                }
            if (c != 0)
                OnKeyPress(new KeyPressEventArgs(c));
            return true;
        }

        public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            OnKeyUp(GetKeyEventArgs(keyCode, e));
            return true;
        }

        /// <summary>A string from the host (e.g. a soft keyboard) arrives as one OnKeyPress per character.</summary>
        public override bool OnKeyMultiple(Keycode keyCode, int repeatCount, KeyEvent e)
        {
            // Characters is read without null checks only for this event kind. repeatCount is
            // ignored, and no key down or key up events are raised.
            foreach (char c in e.Characters ?? string.Empty)
                OnKeyPress(new KeyPressEventArgs(c));
            return true;
        }

        KeyEventArgs GetKeyEventArgs(Keycode code, KeyEvent e)
        {
            SetModifiers(e.MetaState);
            Keys key;
            // Letters, digits and F1 to F12 map by offset, because both enums are contiguous in
            // those ranges. For example, Keycode.C is A+2, which gives Keys.A+2, that is Keys.C.
            // Unlisted codes give Keys.None, still combined with the modifier flags.
            if (code >= Keycode.A && code <= Keycode.Z)
                key = Keys.A + (code - Keycode.A);
            else if (code >= Keycode.Num0 && code <= Keycode.Num9)
                key = Keys.D0 + (code - Keycode.Num0);
            else if (code >= Keycode.F1 && code <= Keycode.F12)
                key = Keys.F1 + (code - Keycode.F1);
            else
            {
                int i = Array.IndexOf(androidKeys, code);
                key = i < 0 ? Keys.None : keys[i];
            }
            // A modifier key reports its own flag too, so pressing Shift gives ShiftKey|Shift.
            if (e.IsShiftPressed) key |= Keys.Shift;
            if (e.IsCtrlPressed) key |= Keys.Control;
            if (e.IsAltPressed) key |= Keys.Alt;
            return new KeyEventArgs(key);
        }

        static void SetModifiers(MetaKeyStates meta)
        {
            // These flags are static and shared by every instance; each touch or key event
            // overwrites them.
            GlobalProfile.IsShiftKeyPressed = (meta & MetaKeyStates.ShiftOn) != 0;
            GlobalProfile.IsCtrlKeyPressed = (meta & MetaKeyStates.CtrlOn) != 0;
            GlobalProfile.IsAltKeyPressed = (meta & MetaKeyStates.AltOn) != 0;
        }
    }

    /// <summary>The hint that shows a region's error; its size follows its text.</summary>
    public class ErrorControl
    {
        string text;

        public Point Location { get; set; }
        public Size Size { get; set; }
        public bool Visible { get; set; }
        public object CallerRegion { get; set; }

        public string Text
        {
            get { return this.text; }
            set
            {
                this.text = value;
                var font = new Font(new FontFamily("sans-serif"), 9, FontStyle.Regular);
                // The size is recomputed on each Text change: the text width rounded up plus 8 px,
                // by the font height plus 4 px. A new Font is built on every set.
                this.Size = new Size((int)System.Math.Ceiling(font.MeasurePaint.MeasureText(value)) + 8, font.Height + 4);
            }
        }

        /// <summary>The hint is drawn by the host from its properties; there is no surface to mark.</summary>
        public void Invalidate()
        {
        }
    }

    public class RichScrollBar
    {
        int value;

        public int Value
        {
            get { return this.value; }
            set
            {
                // Setting the current value again raises no event. The value is not clamped to
                // Maximum.
                if (this.value == value) return;
                this.value = value;
                if (ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ValueChanged;
        public int Maximum { get; set; }
        public int LargeChange { get; set; }
        public int SmallChange { get; set; }
        public Size Size { get; set; }
        public Point Location { get; set; }
        public int Width { get { return this.Size.Width; } }
        public int Height { get { return this.Size.Height; } }
    }

    /// <summary>There is no dialog in the stand-in host: messages go to the trace listeners.</summary>
    public static class MessageBox
    {
        public static void Show(string text)
        {
            Trace.WriteLine(text);
        }

        public static void Show(string text, string caption)
        {
            // The caption becomes the trace category of the written line.
            Trace.WriteLine(text, caption);
        }
    }
}
