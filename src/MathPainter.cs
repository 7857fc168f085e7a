using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Manager;
using Font = TalviMex.Manager.Font;
using FontStyle = TalviMex.Manager.FontStyle;
using GraphicsUnit = TalviMex.Manager.GraphicsUnit;
using Pen = TalviMex.Manager.Pen;
using SolidBrush = TalviMex.Manager.SolidBrush;

namespace TalviMex.Control
{
    /// <summary>
    /// The math region's layout and editing model. It merges the input, answer and units into one
    /// postfix list ("input answer units @ =" when there is an answer), keeps the tree over it for
    /// the editor, lays every term out through PaintContext and draws it with cursor and selection.
    /// All places are in the region's content coordinates (the region is 4 px larger each side).
    /// A cursor is {term index, position}: -1 is before the term; in a name, k is after text part
    /// k; on an operator 0 is after its whole subtree; on a function the part count is after it.
    /// </summary>
    public class MathPainter
    {
        // Layout kinds of a term.
        const byte KOperand = 0, KOp = 1, KFrac = 2, KPow = 3, KParen = 4, KFunc = 5, KSqrt = 6, KRoot = 7, KMat = 8, KLine = 9, KEl = 10;
        const int ParenWidth = 7, Inset = 4;

        SessionProfile profile;
        Term[] terms, user;
        int[] parent, first;
        int[][] kids;
        int inputLength, answerLength;
        int cursor = -1;
        bool showInput = true;
        Font baseFont;
        float fontSize;
        static Pen cursorPen, errorPen;
        static SolidBrush selectionBrush;
        readonly object sync = new object();

        // Layout: set by PrepareForPaint, null while it is stale.
        DrawMemory[] mem;
        byte[] kind;
        bool[] hidden;
        float[] scale;
        int[] W, H, C;
        Point[] off;
        Rectangle[] G, box;
        int[][] caret;

        public MathPainter()
        {
            BreakIndex = new List<int>();
        }

        public Term ActiveTerm { get; set; }
        /// <summary>
        /// Indices of the binary operators where the formula goes on to a new line.
        /// </summary>
        public List<int> BreakIndex { get; set; }
        public List<int> CurrentTerms { get; set; }
        public bool IsEdited { get; set; }
        /// <summary>
        /// True while no layout is ready for the current terms.
        /// </summary>
        public bool IsEmpty { get { return mem == null; } }
        /// <summary>
        /// True once the terms are merged; Clear drops them.
        /// </summary>
        public bool IsReady { get { return terms != null; } }
        public bool IsSpecCharsMode { get; set; }

        public void Clear()
        {
            terms = user = null;
            mem = null;
        }

        bool Valid(int index)
        {
            return terms != null && index >= 0 && index < terms.Length;
        }

        /// <summary>
        /// The term whose argument the given term is; a root gives itself.
        /// </summary>
        public int FindParent(int index)
        {
            return Valid(index) ? parent[index] : index;
        }

        /// <summary>
        /// The operator that follows the cursor at the end of the given term: climbs while the
        /// subtree is the last argument of an operator. Brackets and functions stop the climb, and
        /// a cursor inside a name has no operator after it; both give the term itself. On the way
        /// the cursor moves up to the whole operand the new operator takes: the parents that bind
        /// at least as tightly as it ("^" only tighter ones), so "2*3" then "+" gives 2*3+#.
        /// </summary>
        public int FindParent2(SessionProfile sessionProfile, int index, Term ins, int[] watch)
        {
            int real, q, p = MathMethods.Priority(ins.Text, sessionProfile.ArgumentsSeparator);
            if (!Valid(index) || terms[index].Type == TermType.Operand && watch[1] < GlobalProfile.SplitUnicodeText(sessionProfile, user[index].Text, out real).Count - 1)
                return index;
            for (int i = index; parent[i] != i && terms[parent[i]].Type == TermType.Operator; i = parent[i])
            {
                int[] k = kids[parent[i]];
                if (k[k.Length - 1] != i)
                    return parent[i];
                if (watch[0] == i && ((q = MathMethods.Priority(terms[parent[i]].Text, sessionProfile.ArgumentsSeparator)) > p || q == p && ins.Text != "^"))
                {
                    watch[0] = parent[i];
                    watch[1] = 0;
                }
            }
            return index;
        }

        /// <summary>
        /// The index of the first term of the subtree whose root is the given term.
        /// </summary>
        public int FirstElement(int index)
        {
            return Valid(index) ? first[index] : index;
        }

        /// <summary>
        /// The root index of argument number child of parent, or -1 when there is none.
        /// </summary>
        public int GetMemChild(int parent, int child)
        {
            return Valid(parent) && child >= 0 && child < kids[parent].Length ? kids[parent][child] : -1;
        }

        /// <summary>
        /// True for a function drawn as its name with its arguments in brackets; false for the
        /// functions drawn in their own shape (roots, matrices, lines, indices) and for non-functions.
        /// </summary>
        public bool IsCommonFunction(int index)
        {
            return Valid(index) && terms[index].Type == TermType.Function && KindOf(index) == KFunc;
        }

        public Term[] GetTerms()
        {
            return terms;
        }

        /// <summary>
        /// Copies of the terms in the user view (the profile's decimal symbol), for editing.
        /// </summary>
        public Term[] GetTermsUser()
        {
            if (user == null)
                return new Term[0];
            Term[] result = new Term[user.Length];
            for (int i = 0; i < user.Length; i++)
                result[i] = new Term(user[i]);
            return result;
        }

        /// <summary>
        /// Widens sel to the smallest whole subtree that holds both ends: {first term, root}.
        /// </summary>
        public void Selector(int[] sel)
        {
            if (terms == null || terms.Length == 0 || sel[0] < 0 || sel[1] < 0)
                return;
            int low = System.Math.Min(sel[0], sel[1]), r = System.Math.Min(System.Math.Max(sel[0], sel[1]), terms.Length - 1);
            while (first[r] > low && parent[r] != r)
                r = parent[r];
            sel[0] = first[r];
            sel[1] = r;
        }

        /// <summary>
        /// Joins input, answer and units into the region's terms. Without an answer the terms are
        /// the input itself. The input's own Term objects are kept, so editing them edits the input.
        /// </summary>
        public void MergeEquation(SessionProfile sessionProfile, Term[] input, MathAnswer answer, Term[] units, int cursor)
        {
            lock (sync)
                Merge(sessionProfile, input, answer, units, cursor);
        }

        void Merge(SessionProfile sessionProfile, Term[] input, MathAnswer answer, Term[] units, int cursor)
        {
            profile = sessionProfile;
            this.cursor = cursor;
            Term[] result = answer == null || answer.IsEmpty ? null : answer.Terms;
            List<Term> list = new List<Term>(input);
            inputLength = input.Length;
            answerLength = 0;
            if (result != null && result.Length > 0)
            {
                answerLength = result.Length;
                list.AddRange(result);
                list.AddRange(units ?? new Term[] { new Term("#", TermType.Operand, 0) });
                list.Add(new Term("@", TermType.Operator, 2));
                list.Add(new Term("=", TermType.Operator, 2));
            }
            terms = list.ToArray();
            user = new Term[terms.Length];
            char symbol = sessionProfile.DecimalSymbol, standard = GlobalProfile.DecimalSymbolStandard;
            for (int i = 0; i < terms.Length; i++)
            {
                user[i] = new Term(terms[i]);
                if (symbol != standard && terms[i].Type == TermType.Operand && MathMethods.IsNumber(terms[i].Text))
                    user[i].Text = terms[i].Text.Replace(standard, symbol);
            }
            BuildTree();
            mem = null;
        }

        void BuildTree()
        {
            int n = terms.Length;
            parent = new int[n];
            first = new int[n];
            kids = new int[n][];
            Stack<int> stack = new Stack<int>();
            for (int i = 0; i < n; i++)
            {
                int[] k = new int[System.Math.Min(System.Math.Max(terms[i].ArgsCount, 0), stack.Count)];
                for (int j = k.Length - 1; j >= 0; j--)
                {
                    k[j] = stack.Pop();
                    parent[k[j]] = i;
                }
                kids[i] = k;
                parent[i] = i;
                first[i] = k.Length > 0 ? first[k[0]] : i;
                stack.Push(i);
            }
        }

        byte KindOf(int i)
        {
            Term t = terms[i];
            int n = kids[i].Length, r, c;
            if (t.Type == TermType.Operator)
                return n == 2 && t.Text == "/" ? KFrac : n == 2 && t.Text == "^" ? KPow : KOp;
            if (t.Type == TermType.Bracket)
                return KParen;
            if (n == 0 && t.Type != TermType.Function)
                return KOperand;
            if (t.Text == Functions.Sqrt && n == 1)
                return KSqrt;
            if (t.Text == Functions.Nthroot && n == 2)
                return KRoot;
            if (t.Text == Functions.El && (n == 2 || n == 3))
                return KEl;
            if (Grid(i, out r, out c))
                return t.Text == Functions.Mat ? KMat : KLine;
            return KFunc;
        }

        /// <summary>
        /// A mat or line whose last two arguments are its row and column counts.
        /// </summary>
        bool Grid(int i, out int rows, out int cols)
        {
            int[] k = kids[i];
            int n = k.Length;
            rows = cols = 0;
            return (terms[i].Text == Functions.Mat || terms[i].Text == Functions.Line) && n > 2
                && kids[k[n - 2]].Length == 0 && kids[k[n - 1]].Length == 0
                && int.TryParse(terms[k[n - 2]].Text, out rows) && int.TryParse(terms[k[n - 1]].Text, out cols)
                && rows > 0 && cols > 0 && rows * cols == n - 2;
        }

        /// <summary>
        /// Lays out the merged terms and returns the region's size (the content plus 4 px each
        /// side) and, in middleLine, the content's middle line.
        /// </summary>
        public Size PrepareForPaint(MathRegion region, PaintContext context, Term[] input, MathAnswer answer, Term[] units, bool inputDataVisibility, int cursor, Font font, out int middleLine)
        {
            lock (sync)
            {
                Merge(region.SessionProfile, input, answer, units, cursor);
                showInput = inputDataVisibility;
                baseFont = font;
                Size size = Layout(context, out middleLine);
                return new Size(size.Width + 2 * Inset + 2, size.Height + 2 * Inset);
            }
        }

        void SetScale(PaintContext context, float s)
        {
            if (baseFont == null)
                baseFont = context.NormalFont;
            if (fontSize == baseFont.Size * s)
                return;
            fontSize = baseFont.Size * s;
            context.NormalFont = s == 1 ? baseFont : new Font(baseFont.FontFamily, fontSize, baseFont.Style, GraphicsUnit.Pixel);
        }

        Size Layout(PaintContext context, out int middleLine)
        {
            try
            {
                return Place(context, out middleLine);
            }
            catch
            {
                // A half-built layout must not be painted.
                mem = null;
                throw;
            }
        }

        Size Place(PaintContext context, out int middleLine)
        {
            int n = terms.Length;
            mem = new DrawMemory[n];
            kind = new byte[n];
            hidden = new bool[n];
            scale = new float[n];
            W = new int[n]; H = new int[n]; C = new int[n];
            off = new Point[n];
            G = new Rectangle[n];
            box = new Rectangle[n];
            caret = new int[n][];
            fontSize = -1;
            for (int i = 0; i < n; i++)
                kind[i] = KindOf(i);
            // Without the input only the answer and units show; an unfocused region hides an empty unit.
            if (answerLength > 0 && kids[n - 1].Length == 2)
            {
                int at = kids[n - 1][1], units = kids[at].Length == 2 ? kids[at][1] : at;
                hidden[kids[n - 1][0]] = !showInput;
                hidden[units] = cursor == -1 && kids[units].Length == 0 && terms[units].Text == "#";
            }
            // Top down: scale and hiding pass from each term to its arguments.
            for (int i = n - 1; i >= 0; i--)
            {
                int p = parent[i];
                if (p == i)
                {
                    scale[i] = 1;
                    continue;
                }
                int pos = Array.IndexOf(kids[p], i), cnt = kids[p].Length;
                float f = kind[p] == KPow && pos == 1 || kind[p] == KEl && pos > 0 ? 0.7f : kind[p] == KRoot && pos == 0 ? 0.6f : 1;
                scale[i] = System.Math.Max(0.5f, scale[p] * f);
                hidden[i] |= hidden[p] || (kind[p] == KMat || kind[p] == KLine) && pos >= cnt - 2;
            }
            // Bottom up: postfix order measures the arguments before their term.
            for (int i = 0; i < n; i++)
                Measure(context, i);
            // The roots (one unless the terms are broken) go side by side on a shared middle line.
            int up = 0, down = 0, x = 0;
            for (int i = 0; i < n; i++)
                if (parent[i] == i)
                {
                    up = System.Math.Max(up, C[i]);
                    down = System.Math.Max(down, H[i] - C[i]);
                }
            for (int i = 0; i < n; i++)
                if (parent[i] == i)
                {
                    off[i] = new Point(x, up - C[i]);
                    x += W[i] + 2;
                }
            // Top down: arguments take their places inside their term's box.
            for (int i = n - 1; i >= 0; i--)
            {
                Point o = off[i];
                if (parent[i] != i)
                    o.Offset(box[parent[i]].Location);
                box[i] = new Rectangle(o, new Size(W[i], H[i]));
                mem[i].Location = new Point(G[i].X + o.X, G[i].Y + o.Y);
                mem[i].Size = G[i].Size;
                mem[i].Center = G[i].Height / 2;
                mem[i].BreakIndex = BreakIndex.Contains(i);
            }
            middleLine = up;
            return new Size(System.Math.Max(0, x - 2), up + down);
        }

        SizeF OperatorGlyph(PaintContext context, string text, out string glyph)
        {
            // The glyph codes that stand for another character belong to a symbol font this build
            // lacks, so those operators draw their own text.
            SizeF size;
            if (!context.GetSymbolByOperator(text, out glyph, out size) || glyph.Length > 0 && glyph != text)
                size = context.MeasureEquationString(glyph = text, context.OperatorSize, TermType.Operator);
            return size;
        }

        void Measure(PaintContext context, int i)
        {
            Term t = user[i];
            int[] k = kids[i];
            DrawMemory m = mem[i] = new DrawMemory(t.Text, t.Type);
            m.pm = new int[t.ArgsCount];
            m.IsHidden = hidden[i];
            G[i] = Rectangle.Empty;
            if (hidden[i])
                return;
            float s = scale[i];
            SetScale(context, s);
            int gap = System.Math.Max(1, (int)(2 * s)), n = k.Length;
            switch (kind[i])
            {
                case KOperand:
                case KFunc:
                    {
                        SizeF z = context.MeasureTerm(m, m.Text, true, -1);
                        caret[i] = Carets(context, m);
                        if (kind[i] == KOperand)
                        {
                            Row(i, new[] { -1 }, (int)z.Width, (int)z.Height);
                            break;
                        }
                        m.IsCommonFunction = true;
                        List<int> seq = new List<int> { -1, -ParenWidth - 2 };
                        int sw = (int)context.MeasureString(profile.ArgumentsSeparator.ToString(), context.NormalFont).Width;
                        for (int j = 0; j < n; j++)
                        {
                            if (j > 0)
                                seq.Add(-sw - 2);
                            seq.Add(k[j]);
                        }
                        seq.Add(-ParenWidth - 2);
                        Row(i, seq.ToArray(), (int)z.Width, (int)z.Height);
                        break;
                    }
                case KOp:
                    {
                        string glyph;
                        SizeF z = OperatorGlyph(context, t.Text, out glyph);
                        int gw = (int)(z.Width + 2 * context.OperatorSize / 5 - 4), gh = (int)z.Height;
                        // No "=" without the input, no gap before hidden units.
                        if (n == 2 && (t.Text == "=" && hidden[k[0]] || t.Text == "@" && hidden[k[1]]))
                            gw = gh = 0;
                        if (n == 2 && BreakIndex.Contains(i))
                        {
                            // The left side keeps the first line; the operator starts the next one.
                            int a = k[0], b = k[1], top = H[a] + 2 * gap, above = System.Math.Max(gh / 2, C[b]);
                            off[a] = Point.Empty;
                            G[i] = new Rectangle(0, top + above - gh / 2, gw, gh);
                            off[b] = new Point(gw, top + above - C[b]);
                            W[i] = System.Math.Max(W[a], gw + W[b]);
                            H[i] = top + above + System.Math.Max(gh - gh / 2, H[b] - C[b]);
                            // What follows the term (as its parent's first argument) goes on its last line.
                            C[i] = parent[i] != i && kids[parent[i]][0] == i ? top + above : C[a];
                        }
                        else if (n == 1)
                            Row(i, t.Text == "!" ? new[] { k[0], -1 } : new[] { -1, k[0] }, gw, gh);
                        else
                        {
                            List<int> seq = new List<int>(k);
                            seq.Insert(System.Math.Min(1, n), -1);
                            Row(i, seq.ToArray(), gw, gh);
                        }
                        break;
                    }
                case KFrac:
                    {
                        int a = k[0], b = k[1], w = System.Math.Max(W[a], W[b]) + 2 * gap, line = H[a] + gap;
                        off[a] = new Point((w - W[a]) / 2, 0);
                        off[b] = new Point((w - W[b]) / 2, line + gap + 1);
                        G[i] = new Rectangle(0, line - 1, w, 3);
                        W[i] = w;
                        H[i] = off[b].Y + H[b];
                        C[i] = line;
                        break;
                    }
                case KPow:
                    {
                        // The exponent's bottom sits at the middle of the base.
                        int a = k[0], b = k[1], top = System.Math.Max(0, H[b] - H[a] / 2);
                        off[a] = new Point(0, top);
                        off[b] = new Point(W[a], top + H[a] / 2 - H[b]);
                        G[i] = new Rectangle(W[a], off[b].Y, 0, 0);
                        W[i] = W[a] + W[b];
                        H[i] = top + H[a];
                        C[i] = top + C[a];
                        break;
                    }
                case KParen:
                    {
                        int h = n == 0 ? (int)fontSize : H[k[0]] + 2;
                        if (n > 0)
                            off[k[0]] = new Point(ParenWidth, 1);
                        G[i] = new Rectangle(0, 0, ParenWidth, h);
                        W[i] = 2 * ParenWidth + (n == 0 ? 0 : W[k[0]]);
                        H[i] = h;
                        C[i] = n == 0 ? h / 2 : C[k[0]] + 1;
                        break;
                    }
                case KSqrt:
                case KRoot:
                    {
                        // An nthroot's index (its first argument) sits over the radical's left half.
                        int a = k[n - 1], ix = n == 2 ? k[0] : -1, rw = 8 + H[a] / 10, rh = H[a] + gap + 1;
                        int x0 = ix < 0 ? 0 : System.Math.Max(0, W[ix] - rw / 2), top = ix < 0 ? 0 : System.Math.Max(0, H[ix] - rh / 2);
                        if (ix >= 0)
                            off[ix] = new Point(System.Math.Max(0, rw / 2 - W[ix]), top + rh / 2 - H[ix]);
                        G[i] = new Rectangle(x0, top, rw, rh);
                        off[a] = new Point(x0 + rw + 1, top + gap + 1);
                        W[i] = x0 + rw + 1 + W[a] + gap;
                        H[i] = top + rh;
                        C[i] = top + gap + 1 + C[a];
                        break;
                    }
                case KEl:
                    {
                        // The indices go lower right of the base, joined by commas.
                        int a = k[0], x = W[a], dy = H[a] / 2, h = H[a];
                        int cw = (int)context.MeasureString(",", context.NormalFont).Width;
                        for (int j = 1; j < n; j++)
                        {
                            x += j > 1 ? cw : 0;
                            off[k[j]] = new Point(x, dy);
                            x += W[k[j]];
                            h = System.Math.Max(h, dy + H[k[j]]);
                        }
                        off[a] = Point.Empty;
                        G[i] = new Rectangle(W[a], dy, 0, 0);
                        W[i] = x;
                        H[i] = h;
                        C[i] = C[a];
                        break;
                    }
                default:
                    {
                        // A matrix or line: cells row by row, each column as wide as its widest cell.
                        int rows, cols;
                        Grid(i, out rows, out cols);
                        int[] cw = new int[cols], ra = new int[rows], rb = new int[rows];
                        for (int p = 0; p < rows; p++)
                            for (int q = 0; q < cols; q++)
                            {
                                int e = k[p * cols + q];
                                cw[q] = System.Math.Max(cw[q], W[e]);
                                ra[p] = System.Math.Max(ra[p], C[e]);
                                rb[p] = System.Math.Max(rb[p], H[e] - C[e]);
                            }
                        int bw = kind[i] == KMat ? 5 : 4, gx = 4 * gap, x = 0, y = gap;
                        for (int p = 0; p < rows; p++)
                        {
                            x = bw + gap;
                            for (int q = 0; q < cols; q++)
                            {
                                int e = k[p * cols + q];
                                off[e] = new Point(x + (cw[q] - W[e]) / 2, y + ra[p] - C[e]);
                                x += cw[q] + gx;
                            }
                            y += ra[p] + rb[p] + 2 * gap;
                        }
                        G[i] = new Rectangle(0, 0, bw, y - gap);
                        W[i] = x - gx + gap + bw;
                        H[i] = y - gap;
                        C[i] = H[i] / 2;
                        break;
                    }
            }
        }

        /// <summary>
        /// Lays a row out on one middle line: a term index, -1 for the term's own glyph, or -(w+2)
        /// for a gap of w pixels.
        /// </summary>
        void Row(int i, int[] seq, int gw, int gh)
        {
            int up = gh / 2, down = gh - gh / 2, x = 0;
            foreach (int e in seq)
                if (e >= 0)
                {
                    up = System.Math.Max(up, C[e]);
                    down = System.Math.Max(down, H[e] - C[e]);
                }
            foreach (int e in seq)
            {
                if (e >= 0)
                {
                    off[e] = new Point(x, up - C[e]);
                    x += W[e];
                }
                else if (e == -1)
                {
                    G[i] = new Rectangle(x, up - gh / 2, gw, gh);
                    x += gw;
                }
                else
                    x += -e - 2;
            }
            W[i] = x;
            H[i] = up + down;
            C[i] = up;
        }

        /// <summary>
        /// The x of each cursor place in a shown name, from before its first text part to after
        /// its last, measured from the glyph's left side.
        /// </summary>
        int[] Carets(PaintContext context, DrawMemory m)
        {
            int real;
            List<string> parts = GlobalProfile.SplitUnicodeText(profile, m.Text, out real);
            int[] result = new int[parts.Count + 1];
            float empty = context.MeasureTerm(m, "", false, -1).Width, inset = fontSize / 10;
            string text = "";
            result[0] = (int)inset;
            for (int j = 0; j < parts.Count; j++)
            {
                text += parts[j];
                result[j + 1] = (int)(inset + context.MeasureTerm(m, text, false, -1).Width - empty);
            }
            return result;
        }

        void EnsureLayout(PaintContext context)
        {
            int middle;
            if (mem == null && terms != null)
                Layout(context, out middle);
        }

        /// <summary>
        /// Draws the laid out terms with the selection, the error term's frame and the cursor. A
        /// layout on the evaluation thread waits for it.
        /// </summary>
        public void Paint(MathRegion region, PaintContext context, int[] watch, int[] sel, ref int lc, int errorTerm, bool focused)
        {
            lock (sync)
                PaintTerms(context, watch, sel, errorTerm, focused);
        }

        void PaintTerms(PaintContext context, int[] watch, int[] sel, int errorTerm, bool focused)
        {
            if (terms == null)
                return;
            EnsureLayout(context);
            if (selectionBrush == null)
            {
                selectionBrush = new SolidBrush(Color.FromArgb(190, 215, 255));
                cursorPen = new Pen(Color.Blue, 1);
                errorPen = new Pen(TalviMexColors.ErrorEntry, 1);
            }
            Rectangle clip = context.ClipRectangle;
            if (focused && sel != null && Valid(sel[0]) && Valid(sel[1]))
            {
                Rectangle r = Rectangle.Empty;
                for (int i = System.Math.Min(sel[0], sel[1]); i <= System.Math.Max(sel[0], sel[1]); i++)
                    if (!hidden[i])
                        r = r.IsEmpty ? box[i] : Rectangle.Union(r, box[i]);
                r.Offset(clip.Location);
                context.Graphics.FillRectangle(selectionBrush, r);
            }
            fontSize = -1;
            for (int i = 0; i < terms.Length; i++)
                if (!hidden[i])
                    Draw(context, i);
            if (Valid(errorTerm) && !hidden[errorTerm])
                context.Graphics.DrawRectangle(errorPen, box[errorTerm].X + clip.X - 1, box[errorTerm].Y + clip.Y - 1, box[errorTerm].Width + 1, box[errorTerm].Height + 1);
            Rectangle c;
            if (focused && watch != null && Caret(watch, out c))
            {
                // A cursor on a whole subtree stands on its left (-1) or right side and underlines it.
                int x = c.Width > 1 && watch[1] != -1 ? c.Right : c.X;
                context.CustomLineDrawing(cursorPen, x, c.Y, x, c.Bottom);
                if (c.Width > 1)
                    context.CustomLineDrawing(cursorPen, c.Left, c.Bottom, c.Right, c.Bottom);
            }
        }

        void Draw(PaintContext context, int i)
        {
            DrawMemory m = mem[i];
            Rectangle b = box[i];
            int[] k = kids[i];
            SetScale(context, scale[i]);
            int x = m.Location.X, y = m.Location.Y, w = m.Size.Width, h = m.Size.Height;
            switch (kind[i])
            {
                case KOperand:
                    // The "#" placeholder is an empty box.
                    if (m.Text == "#")
                        context.CustomDrawRectangle(0, w / 4, h / 4, w - w / 2, h / 2, m);
                    else
                        context.DrawTerm(m, m.Text, 0, 0, 0, false);
                    break;
                case KOp:
                    {
                        string glyph;
                        OperatorGlyph(context, terms[i].Text, out glyph);
                        if (w > 0)
                            context.DrawOperator(glyph, 0, 0, m.Location, h, 0, false);
                        break;
                    }
                case KFrac:
                    context.CustomLineDrawing(0, 1, 1, w - 1, 1, m);
                    break;
                case KParen:
                case KFunc:
                    {
                        int left = kind[i] == KFunc ? w : 0;
                        if (kind[i] == KFunc)
                        {
                            context.DrawTerm(m, m.Text, 0, 0, 0, false);
                            string sep = profile.ArgumentsSeparator.ToString();
                            SizeF ss = context.MeasureString(sep, context.NormalFont);
                            for (int j = 0; j + 1 < k.Length; j++)
                                context.CustomStringDrawing(sep, 0, box[k[j]].Right - x, b.Y + C[i] - (int)ss.Height / 2 - y, m);
                        }
                        context.CustomParenthesisDrawing(0, FontStyle.Regular, 0, left, b.Y - y, m, b.Height, "(");
                        context.CustomParenthesisDrawing(0, FontStyle.Regular, 0, b.Right - ParenWidth - x, b.Y - y, m, b.Height, ")");
                        break;
                    }
                case KSqrt:
                case KRoot:
                    context.CustomLineDrawing(0, 1, h * 3 / 5, w / 3, h - 1, m);
                    context.CustomLineDrawing(0, w / 3, h - 1, w - 1, 0, m);
                    context.CustomLineDrawing(0, w - 1, 0, b.Right - x, 0, m);
                    break;
                case KEl:
                    for (int j = 2; j < k.Length; j++)
                        context.CustomStringDrawing(",", 0, box[k[j - 1]].Right - x, box[k[j - 1]].Y - y, m);
                    break;
                case KMat:
                    context.CustomLineDrawing(0, 0, 0, 0, h - 1, m);
                    context.CustomLineDrawing(0, 0, 0, w - 1, 0, m);
                    context.CustomLineDrawing(0, 0, h - 1, w - 1, h - 1, m);
                    context.CustomLineDrawing(0, b.Width - 1, 0, b.Width - 1, h - 1, m);
                    context.CustomLineDrawing(0, b.Width - w, 0, b.Width - 1, 0, m);
                    context.CustomLineDrawing(0, b.Width - w, h - 1, b.Width - 1, h - 1, m);
                    break;
                case KLine:
                    context.CustomLineDrawing(0, 1, 0, 1, h - 1, m);
                    break;
            }
        }

        /// <summary>
        /// The cursor's rectangle: 1 px wide in a name, else the box of the subtree it stands on.
        /// </summary>
        bool Caret(int[] watch, out Rectangle result)
        {
            result = Rectangle.Empty;
            if (mem == null || !Valid(watch[0]) || hidden[watch[0]])
                return false;
            int i = watch[0], p = watch[1];
            if (caret[i] != null && p >= -1 && p < caret[i].Length - 1)
                result = new Rectangle(mem[i].Location.X + caret[i][p + 1], mem[i].Location.Y, 1, mem[i].Size.Height);
            else
                result = box[i];
            return true;
        }

        public bool TryGetCurrentCursorLocation(int[] currentTermIndexes, out Rectangle result)
        {
            if (!Caret(currentTermIndexes, out result))
                return false;
            result.Offset(Inset, Inset);
            return true;
        }

        /// <summary>
        /// Keeps the cursor on a term and inside its text, and drops a selection that is out of range.
        /// </summary>
        public void RevisitCursorLocation(int[] watch, int[] sel)
        {
            if (terms == null || terms.Length == 0)
                return;
            if (!Valid(sel[0]) || !Valid(sel[1]))
                sel[0] = sel[1] = -1;
            watch[0] = System.Math.Max(0, System.Math.Min(watch[0], terms.Length - 1));
            int i = watch[0], max = 0, real;
            if (mem != null && caret[i] != null)
                max = caret[i].Length - (kind[i] == KFunc ? 1 : 2);
            else if (terms[i].Type == TermType.Function)
                max = GlobalProfile.SplitUnicodeText(profile, terms[i].Text, out real).Count;
            watch[1] = System.Math.Max(-1, System.Math.Min(watch[1], max));
        }

        /// <summary>
        /// The visible term nearest to the point, and the cursor place in it.
        /// </summary>
        int[] HitTest(int x, int y)
        {
            int best = -1;
            long bestDistance = long.MaxValue;
            for (int i = 0; i < terms.Length; i++)
            {
                Rectangle r = new Rectangle(mem[i].Location, mem[i].Size);
                if (hidden[i] || r.Width == 0 || r.Height == 0)
                    continue;
                long dx = x < r.Left ? r.Left - x : x > r.Right ? x - r.Right : 0, dy = y < r.Top ? r.Top - y : y > r.Bottom ? y - r.Bottom : 0;
                long d = dx * dx + dy * dy;
                if (d < bestDistance)
                {
                    best = i;
                    bestDistance = d;
                }
            }
            if (best == -1)
                return new[] { terms.Length - 1, 0 };
            DrawMemory m = mem[best];
            int[] c = caret[best], result = { best, x < m.Location.X + m.Size.Width / 2 ? -1 : 0 };
            if (c != null)
            {
                result[1] = -1;
                for (int p = 0; p + 1 < c.Length; p++)
                    if (x > m.Location.X + (c[p] + c[p + 1]) / 2)
                        result[1] = p;
            }
            return result;
        }

        /// <summary>
        /// The matrix or line under a drag side: an answer matrix on its right side, bottom or
        /// corner, an input one on its bottom right corner. Returns its index or -1.
        /// </summary>
        int DragSide(int x, int y, out MatrixSide side)
        {
            side = MatrixSide.None;
            for (int i = 0; terms != null && mem != null && i < terms.Length; i++)
            {
                bool output = i >= inputLength && i < inputLength + answerLength;
                if (hidden[i] || !(kind[i] == KMat || kind[i] == KLine && !output))
                    continue;
                Rectangle r = box[i];
                bool right = System.Math.Abs(x - r.Right) <= 3 && y >= r.Top && y <= r.Bottom + 3;
                bool bottom = System.Math.Abs(y - r.Bottom) <= 3 && x >= r.Left && x <= r.Right + 3;
                if (right && bottom)
                    side = MatrixSide.RightBottom;
                else if (output && right)
                    side = MatrixSide.Right;
                else if (output && bottom)
                    side = MatrixSide.Bottom;
                else
                    continue;
                return i;
            }
            return -1;
        }

        public bool GetCursorType(SessionProfile sessionProfile, MouseEventArgs e, int cursor, out CursorType result)
        {
            MatrixSide side;
            DragSide(e.X, e.Y, out side);
            result = side == MatrixSide.Right ? CursorType.SizeH : side == MatrixSide.Bottom ? CursorType.SizeV : CursorType.SizeNWSE;
            return side != MatrixSide.None;
        }

        /// <summary>
        /// Puts the cursor at the pressed place. A press on a drag side starts a resize: of an
        /// input function's grid (isArg), or of the shown part of an answer matrix (outputOrigin).
        /// </summary>
        internal void MouseDownHandler(PaintContext context, MouseEventArgs e, ref Point lastCheck, out int changeDimention, out bool isArg, ref MatrixSide outputOrigin, out int[] watch)
        {
            changeDimention = -1;
            isArg = false;
            watch = new[] { 0, -1 };
            if (terms == null || terms.Length == 0)
                return;
            EnsureLayout(context);
            watch = HitTest(e.X, e.Y);
            MatrixSide side;
            int index = DragSide(e.X, e.Y, out side);
            if (index == -1)
                return;
            changeDimention = index;
            lastCheck = e.Location;
            if (index < inputLength)
                isArg = true;
            else
                outputOrigin = side;
        }

        /// <summary>
        /// Drag selection from the cursor's term to the term under the pointer; true on a change.
        /// </summary>
        public bool MouseMoveHandler(MouseEventArgs e, int[] sel, int[] watch, PaintContext context)
        {
            if (terms == null || terms.Length == 0)
                return false;
            EnsureLayout(context);
            int[] s = { System.Math.Max(0, watch[0]), HitTest(e.X, e.Y)[0] };
            Selector(s);
            if (s[0] == sel[0] && s[1] == sel[1])
                return false;
            sel[0] = s[0];
            sel[1] = s[1];
            return true;
        }
    }
}
