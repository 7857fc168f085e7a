using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using Font = TalviMex.Manager.Font;
using TalviMex.Math;

namespace TalviMex.Control
{
    public class MathPainter
    {
        public MathPainter() { throw null; }
        public Term ActiveTerm { get; set; }
        public List<int> BreakIndex { get; set; }
        public List<int> CurrentTerms { get; set; }
        public bool IsEdited { get; set; }
        public bool IsEmpty { get { throw null; } }
        public bool IsReady { get { throw null; } }
        public bool IsSpecCharsMode { get; set; }
        public void Clear() { throw null; }
        public int FindParent(int index) { throw null; }
        public int FindParent2(SessionProfile sessionProfile, int index, Term ins, int[] watch) { throw null; }
        public int FirstElement(int index) { throw null; }
        public int GetMemChild(int parent, int child) { throw null; }
        public bool IsCommonFunction(int index) { throw null; }
        public Term[] GetTerms() { throw null; }
        public Term[] GetTermsUser() { throw null; }
        public void Selector(int[] sel) { throw null; }
        public bool GetCursorType(SessionProfile sessionProfile, MouseEventArgs e, int cursor, out CursorType result) { throw null; }
        public void MergeEquation(SessionProfile sessionProfile, Term[] input, MathAnswer answer, Term[] units, int cursor) { throw null; }
        // internal because MatrixSide (src) is an internal enum
        internal void MouseDownHandler(PaintContext context, MouseEventArgs e, ref Point lastCheck, out int changeDimention, out bool isArg, ref MatrixSide outputOrigin, out int[] watch) { throw null; }
        public bool MouseMoveHandler(MouseEventArgs e, int[] sel, int[] watch, PaintContext context) { throw null; }
        public void Paint(MathRegion region, PaintContext context, int[] watch, int[] sel, ref int lc, int errorTerm, bool focused) { throw null; }
        public Size PrepareForPaint(MathRegion region, PaintContext context, Term[] input, MathAnswer answer, Term[] units, bool inputDataVisibility, int cursor, Font font, out int middleLine) { throw null; }
        public void RevisitCursorLocation(int[] watch, int[] sel) { throw null; }
        public bool TryGetCurrentCursorLocation(int[] currentTermIndexes, out Rectangle result) { throw null; }
    }
}
