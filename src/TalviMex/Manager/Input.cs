/*
 * Defines event-argument types and key and mouse enums shaped like their WinForms counterparts, so
 * the worksheet code can handle paint, mouse and key events on Android. KeyEventArgs keeps one
 * combined KeyData value and derives the modifier flags and the bare key code from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class PaintEventArgs
    {
        public PaintEventArgs(Graphics graphics, Rectangle clipRectangle)
        {
            this.Graphics = graphics;
            this.ClipRectangle = clipRectangle;
        }

        public Graphics Graphics { get; private set; }
        public Rectangle ClipRectangle { get; private set; }
    }

    public class MouseEventArgs
    {
        public MouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta)
        {
            this.Button = button;
            this.Clicks = clicks;
            this.X = x;
            this.Y = y;
            this.Delta = delta;
        }

        public MouseButtons Button { get; private set; }
        public int Clicks { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Delta { get; private set; }
        /// <summary>
        /// Builds a new Point from X and Y on each read.
        /// </summary>
        public Point Location { get { return new Point(this.X, this.Y); } }
    }

    public enum MouseButtons { None = 0, Left = 0x100000, Right = 0x200000 }

    public class KeyEventArgs
    {
        public KeyEventArgs(Keys keyData)
        {
            this.KeyData = keyData;
        }

        /// <summary>
        /// Each modifier is one bit of KeyData, tested on its own: for Control | C, Control is true
        /// while Alt and Shift are false.
        /// </summary>
        public bool Alt { get { return (this.KeyData & Keys.Alt) != 0; } }
        public bool Control { get { return (this.KeyData & Keys.Control) != 0; } }
        public bool Shift { get { return (this.KeyData & Keys.Shift) != 0; } }
        /// <summary>
        /// Set by a handler to mark the key as dealt with; starts false.
        /// </summary>
        public bool Handled { get; set; }
        /// <summary>The key without the modifier flags.</summary>
        public Keys KeyCode { get { return this.KeyData & ~(Keys.Shift | Keys.Control | Keys.Alt); } }
        /// <summary>The key with the modifier flags.</summary>
        public Keys KeyData { get; private set; }
        /// <summary>
        /// Masks off the modifier bits as KeyCode does: Control | C, that is 0x20000 + 67, gives
        /// 67.
        /// </summary>
        public int KeyValue { get { return (int)this.KeyCode; } }
    }

    public class KeyPressEventArgs
    {
        public KeyPressEventArgs(char keyChar)
        {
            this.KeyChar = keyChar;
        }

        public char KeyChar { get; private set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Key codes and modifier flags. The names matter: WorksheetControl sends
    /// KeyData.ToString().ToUpper() of Left, Right, Up, Down and Delete as commands.
    /// Letters are A..Z = 65..90 and digits D0..D9 = 48..57, as in WinForms.
    /// </summary>
    [Flags]
    public enum Keys
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, ShiftKey = 16, ControlKey = 17, Menu = 18, Escape = 27,
        Space = 32, PageUp = 33, PageDown = 34, End = 35, Home = 36, Left = 37, Up = 38, Right = 39, Down = 40,
        Insert = 45, Delete = 46,
        D0 = 48, D1 = 49, D3 = 51, D8 = 56, D9 = 57,
        A = 65, B = 66, C = 67, G = 71, I = 73, K = 75, P = 80, Q = 81, U = 85, V = 86, X = 88, Y = 89, Z = 90,
        F1 = 112, F8 = 119, F12 = 123,
        Oemplus = 187, Oemcomma = 188, OemMinus = 189, OemPeriod = 190, Oem5 = 220,
        /// <summary>
        /// The modifiers sit above bit 15, clear of every key code (all below 256), so one value
        /// holds a key together with any mix of modifiers.
        /// </summary>
        Shift = 0x10000, Control = 0x20000, Alt = 0x40000,
    }
}
