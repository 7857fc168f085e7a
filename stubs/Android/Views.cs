// Stand-in for the Android platform (Mono.Android): only the members this project calls.
using System;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum Keycode
    {
        Unknown = 0, Num0 = 7, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9, Star, Pound,
        DpadUp = 19, DpadDown, DpadLeft, DpadRight,
        A = 29, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Comma = 55, Period, AltLeft, AltRight, ShiftLeft, ShiftRight, Tab, Space,
        Enter = 66, Del, Grave, Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Apostrophe, Slash, At,
        Plus = 81, PageUp = 92, PageDown = 93, Escape = 111, ForwardDel = 112, CtrlLeft = 113, CtrlRight = 114,
        MoveHome = 122, MoveEnd = 123, Insert = 124,
        F1 = 131, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    [Flags]
    public enum MetaKeyStates { None = 0, ShiftOn = 1, AltOn = 2, CtrlOn = 0x1000 }

    public enum KeyEventActions { Down = 0, Up = 1, Multiple = 2 }

    [Flags]
    public enum KeyEventFlags { }

    public class KeyEvent
    {
        const string Digits = "0123456789", ShiftDigits = ")!@#$%^&*(";
        const string Punctuation = ",.`-=[]\\;'/", ShiftPunctuation = "<>~_+{}|:\"?";
        static readonly Keycode[] punctuationKeys =
        {
            Keycode.Comma, Keycode.Period, Keycode.Grave, Keycode.Minus, Keycode.Equals, Keycode.LeftBracket,
            Keycode.RightBracket, Keycode.Backslash, Keycode.Semicolon, Keycode.Apostrophe, Keycode.Slash,
        };

        /// <summary>
        /// downTime, eventTime and repeat are dropped, so this stub keeps no times or repeat count,
        /// unlike Android's KeyEvent.
        /// </summary>
        public KeyEvent(long downTime, long eventTime, KeyEventActions action, Keycode code, int repeat, MetaKeyStates metaState)
        {
            this.Action = action;
            this.KeyCode = code;
            this.MetaState = metaState;
        }

        /// <summary>A key event that brings a whole string (Action is Multiple).</summary>
        public KeyEvent(long time, string characters, int deviceId, KeyEventFlags flags)
        {
            this.Action = KeyEventActions.Multiple;
            this.Characters = characters;
        }

        public KeyEventActions Action { get; private set; }
        public Keycode KeyCode { get; private set; }
        public MetaKeyStates MetaState { get; private set; }
        public string Characters { get; private set; }
        public bool IsShiftPressed { get { return (this.MetaState & MetaKeyStates.ShiftOn) != 0; } }
        public bool IsAltPressed { get { return (this.MetaState & MetaKeyStates.AltOn) != 0; } }
        public bool IsCtrlPressed { get { return (this.MetaState & MetaKeyStates.CtrlOn) != 0; } }

        /// <summary>The character of the key on a US keyboard under the Shift state; 0 for none.</summary>
        public int UnicodeChar
        {
            get
            {
                Keycode code = this.KeyCode;
                bool shift = this.IsShiftPressed;
                if (code >= Keycode.A && code <= Keycode.Z)
                    return (shift ? 'A' : 'a') + (code - Keycode.A);
                if (code >= Keycode.Num0 && code <= Keycode.Num9)
                    return (shift ? ShiftDigits : Digits)[code - Keycode.Num0];
                int i = Array.IndexOf(punctuationKeys, code);
                if (i >= 0)
                    return (shift ? ShiftPunctuation : Punctuation)[i];
                switch (code)
                {
                    case Keycode.Space: return ' ';
                    case Keycode.At: return '@';
                    case Keycode.Plus: return '+';
                    case Keycode.Star: return '*';
                    case Keycode.Pound: return '#';
                }
                // Tab and Enter fall through to 0 here, while Android's key character map gives a
                // tab and a newline for them.
                return 0;
            }
        }
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public class MotionEvent
    {
        float x, y;

        MotionEvent()
        {
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaKeyStates metaState)
        {
            return new MotionEvent { EventTime = eventTime, Action = action, x = x, y = y, MetaState = metaState };
        }

        public long EventTime { get; private set; }
        public MotionEventActions Action { get; private set; }
        public MetaKeyStates MetaState { get; private set; }
        public float GetX() { return this.x; }
        public float GetY() { return this.y; }
    }

    public enum FocusSearchDirection { Down = 130 }

    public class View
    {
        public View(Context context)
        {
        }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width { get { return this.Right - this.Left; } }
        public int Height { get { return this.Bottom - this.Top; } }
        public bool IsFocused { get; private set; }

        /// <summary>Places the view in its parent; a change of size calls OnSizeChanged.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            int oldWidth = this.Width, oldHeight = this.Height;
            this.Left = l;
            this.Top = t;
            this.Right = r;
            this.Bottom = b;
            if (oldWidth != this.Width || oldHeight != this.Height)
                OnSizeChanged(this.Width, this.Height, oldWidth, oldHeight);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        public virtual void Draw(Canvas canvas)
        {
            OnDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        /// <summary>No UI loop runs here: the host calls Draw when it wants a picture.</summary>
        public void Invalidate()
        {
        }

        /// <summary>
        /// Focus is always granted and true returned, and nothing ever clears IsFocused; Android
        /// returns false for a view that cannot take focus.
        /// </summary>
        public bool RequestFocus()
        {
            if (!this.IsFocused)
            {
                this.IsFocused = true;
                OnFocusChanged(true, FocusSearchDirection.Down, null);
            }
            return true;
        }

        protected virtual void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
        {
        }

        public virtual bool OnTouchEvent(MotionEvent e) { return false; }
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) { return false; }
        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) { return false; }
        public virtual bool OnKeyMultiple(Keycode keyCode, int repeatCount, KeyEvent e) { return false; }
    }
}
