using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{

    // ---------------------------------------------------------------- UI
    public class PaintEventArgs
    {
        public PaintEventArgs(Graphics graphics, Rectangle clipRectangle) { throw null; }
        public Graphics Graphics { get { throw null; } }
        public Rectangle ClipRectangle { get { throw null; } }
    }

    public class MouseEventArgs
    {
        public MouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta) { throw null; }
        public MouseButtons Button { get { throw null; } }
        public int Clicks { get { throw null; } }
        public int X { get { throw null; } }
        public int Y { get { throw null; } }
        public int Delta { get { throw null; } }
        public Point Location { get { throw null; } }
    }

    public enum MouseButtons { None = 0, Left = 0x100000, Right = 0x200000 }

    public class KeyEventArgs
    {
        public bool Alt { get { throw null; } }
        public bool Control { get { throw null; } }
        public bool Shift { get { throw null; } }
        public bool Handled { get { throw null; } }
        public Keys KeyCode { get { throw null; } }
        public Keys KeyData { get { throw null; } }
        public int KeyValue { get { throw null; } }
    }

    public class KeyPressEventArgs
    {
        public char KeyChar { get { throw null; } }
        public bool Handled { get; set; }
    }

    [Flags]
    public enum Keys
    {
        None = 0, Tab = 9, Enter = 13, ShiftKey = 16, ControlKey = 17, Menu = 18,
        Space = 32, PageUp = 33, PageDown = 34, End = 35, Home = 36, Left = 37, Up = 38, Right = 39, Down = 40,
        Insert = 45, Delete = 46,
        D0 = 48, D1 = 49, D3 = 51, D8 = 56, D9 = 57,
        A = 65, B = 66, C = 67, G = 71, I = 73, K = 75, P = 80, Q = 81, U = 85, V = 86, X = 88, Y = 89, Z = 90,
        F8 = 119, F12 = 123,
        Oemplus = 187, OemPeriod = 190, Oem5 = 220,
        Shift = 0x10000, Control = 0x20000, Alt = 0x40000,
    }
}
