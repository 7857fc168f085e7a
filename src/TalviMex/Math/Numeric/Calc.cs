/*
 * Evaluates a parsed expression tree into TNumber values. Eval dispatches on leaf, bracket,
 * operator or function. Binary and MatrixBinary combine scalars and matrices while checking units.
 * A function is either a user definition from the store, called in a fresh Calc one level deeper,
 * or a built-in. Built-ins such as sum, int, diff and solve bind a variable by pushing a temporary
 * scope. Local scopes form a stack searched from the top, so the innermost binding wins, and each
 * pushed scope is removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using TalviMex.Manager;
using TalviMex.Math.Matrix;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// Evaluates an Entry tree. Names are looked up in the local scopes (bound variables,
    /// function parameters, assignments inside the expression), then in the store, then among
    /// the constants π, e, i and ∞.
    /// </summary>
    internal class Calc
    {
        /// <summary>
        /// Shared by all instances, so NextDouble is called under a lock in the random case.
        /// </summary>
        static readonly Random random = new Random();
        readonly Store store;
        readonly bool ignoreUnits;
        readonly int depth;
        /// <summary>
        /// Stack of local bindings, with the last entry innermost; Assign writes into the top scope
        /// and creates one when the stack is empty.
        /// </summary>
        readonly List<Dictionary<string, TNumber>> scopes = new List<Dictionary<string, TNumber>>();

        public Calc(Store store, int depth = 0)
        {
            // A deep chain of user function calls (recursion) ends in an error, not a crash.
            if (depth > 200)
                throw new GeneralException(Errors.InvalidDefinition);
            this.store = store;
            // With IgnoreUnits, a unit literal becomes its plain factor instead of carrying a
            // UnitSet.
            this.ignoreUnits = store != null && store.IgnoreUnits;
            this.depth = depth;
        }

        internal static Term TermOf(Entry e)
        {
            // Uses the Term stored in Tag when there is one; otherwise it builds one from the
            // entry's text, type and argument count.
            return e.Tag as Term ?? new Term(e.Text, e.Type, e.ArgsCount);
        }

        static int Count(Entry e)
        {
            return e.Items == null ? 0 : e.Items.Length;
        }

        internal static TNumber Scalar(Complex v, UnitSet u = null)
        {
            return new TNumber(new TDouble(v, u));
        }

        static TNumber Bool(bool b)
        {
            return Scalar(b ? 1 : 0);
        }

        internal static TDouble AsScalar(TNumber n)
        {
            var d = n.obj as TDouble;
            if (d == null)
                throw new GeneralException(Errors.DimensionsMismatch);
            if (d.isText)
                throw new GeneralException(Errors.NotNumber);
            return d;
        }

        static double Real(TNumber n, bool dimensionless = true)
        {
            var d = AsScalar(n);
            // A complex value is rejected always, and units only when dimensionless is true, as
            // for logic operators and integer arguments.
            if (d.Value.Imaginary != 0 || (dimensionless && !d.units.IsOne))
                throw new GeneralException(Errors.InvalidArgument);
            return d.Value.Real;
        }

        static int Int(TNumber n)
        {
            double v = Real(n);
            // Only whole numbers that fit in an int pass: 3.0 gives 3, while 2.5 and 1e10 give
            // InvalidArgument.
            if (v != System.Math.Floor(v) || System.Math.Abs(v) > int.MaxValue)
                throw new GeneralException(Errors.InvalidArgument);
            return (int)v;
        }

        public TNumber Eval(Entry e)
        {
            // An aborted run throws here, also inside a catch block where the abort waits.
            WorkingThread.Verify();
            int n = Count(e);
            // A leaf is anything without children that is not a function; a function call with no
            // arguments goes on to Function.
            if (n == 0 && e.Type != TermType.Function)
                return Operand(e);
            if (e.Type == TermType.Bracket)
                return Eval(e.Items[0]);
            if (e.Type == TermType.Operator)
                return Operator(e, n);
            return Function(e, n);
        }

        TNumber Operand(Entry e)
        {
            string s = e.Text;
            if (s == "#" || s == "")
                throw new GeneralException(Errors.IncompleteExpression);
            // A leading double quote makes a text value, and the closing quote is stripped only if
            // present.
            if (s[0] == '"')
                return new TNumber(new TDouble(s.Length > 1 && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s.Substring(1)));
            // Numbers are parsed with the invariant culture, so the decimal separator is always a
            // dot; an unparsable literal is reported as not defined.
            if (char.IsDigit(s[0]) || s[0] == '.')
            {
                double v;
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    throw new NotDefinedException(TermOf(e));
                return Scalar(v);
            }
            if (s[0] == '\'')
            {
                var u = UnitsManager.Find(s);
                if (u == null)
                    throw new NotDefinedException(TermOf(e));
                // A unit literal evaluates to one of that unit, so 5 times 'm multiplies into 5 m.
                return ignoreUnits ? Scalar(u.Factor) : Scalar(1, UnitSet.Of(s));
            }
            TNumber r;
            // Local and store names are tried before the constants, so a definition named e or i
            // hides the constant.
            if (TryLookup(s, out r))
                return r;
            switch (s)
            {
                case "π": return Scalar(System.Math.PI);
                case "e": return Scalar(System.Math.E);
                case "i": return Scalar(Complex.ImaginaryOne);
                case "∞": return Scalar(double.PositiveInfinity);
            }
            throw new NotDefinedException(TermOf(e));
        }

        internal bool TryLookup(string name, out TNumber value)
        {
            // Scopes are searched innermost first, then the store. A stored expression is
            // evaluated by a Calc one level deeper, so a definition that refers to itself reaches
            // the depth limit in the constructor.
            for (int i = scopes.Count - 1; i >= 0; i--)
                if (scopes[i].TryGetValue(name, out value))
                    return true;
            var def = store == null ? null : store.Find(name, 0);
            // A definition kept as an expression is evaluated where it is used.
            value = def == null ? null : def.Value ?? new Calc(store, depth + 1).Eval(def.Result);
            return value != null;
        }

        TNumber Operator(Entry e, int n)
        {
            string op = e.Text;
            // Assignment inside an expression evaluates the right side first and stores it in the
            // innermost scope; the assigned value is the result.
            if (op == ":" && n == 2)
                return Assign(e.Items[0], Eval(e.Items[1]));
            if (op == "$")
                throw new GeneralException(Errors.IncompleteExpression);
            var a = Eval(e.Items[0]);
            if (n == 1)
            {
                switch (op)
                {
                    case "+": case "(": return a;
                    case "-": return Negate(a);
                    // ± applied to one value gives the column vector [a; -a], and ∓ gives [-a; a].
                    case "±": return Vector(a, Negate(a));
                    case "∓": return Vector(Negate(a), a);
                    case "¬": return Bool(Real(a) == 0);
                    case "!":
                        // The limit is 170 because 171! exceeds the double range; 5 gives 2·3·4·5
                        // = 120, and 0 and 1 give 1.
                        int k = Int(a);
                        if (k < 0 || k > 170)
                            throw new GeneralException(Errors.InvalidArgument);
                        double f = 1;
                        for (int i = 2; i <= k; i++)
                            f *= i;
                        return Scalar(f);
                }
            }
            else if (n == 2)
            {
                var b = Eval(e.Items[1]);
                // a ± b gives the column [a+b; a-b], and ∓ gives the reverse order.
                if (op == "±")
                    return Vector(Binary("+", a, b), Binary("-", a, b));
                if (op == "∓")
                    return Vector(Binary("-", a, b), Binary("+", a, b));
                return Binary(op, a, b);
            }
            throw new NotDefinedException(TermOf(e));
        }

        static TNumber Negate(TNumber a)
        {
            // Negation multiplies by a dimensionless -1, so units pass through unchanged and a
            // matrix is negated cell by cell.
            return Binary("*", Scalar(-1), a);
        }

        static TNumber Vector(params TNumber[] items)
        {
            var m = new TNumber[items.Length, 1];
            for (int i = 0; i < items.Length; i++)
                m[i, 0] = items[i];
            return new TNumber(new TMatrix(m));
        }

        /// <summary>
        /// A binary operator on two values; units must agree for sums and comparisons.
        /// </summary>
        internal static TNumber Binary(string op, TNumber a, TNumber b)
        {
            var ma = a.obj as TMatrix;
            var mb = b.obj as TMatrix;
            // Any matrix operand goes to MatrixBinary, which calls back here cell by cell.
            if (ma != null || mb != null)
                return MatrixBinary(op, a, b, ma, mb);
            var x = AsScalar(a);
            var y = AsScalar(b);
            Complex u = x.Value, v = y.Value;
            // When both values are real, division and powers use double arithmetic, so 1/0 gives
            // infinity and (-8)^3 stays real at -512.
            bool real = u.Imaginary == 0 && v.Imaginary == 0;
            switch (op)
            {
                case "*":
                    return Scalar(u * v, x.units.Mul(y.units, 1));
                case "/":
                    return Scalar(real ? u.Real / v.Real : u / v, x.units.Mul(y.units, -1));
                case "^":
                    // The exponent must be dimensionless, and a base with units also needs a real
                    // exponent; the real part scales the unit exponents, so (2 m)^2 gives 4 m².
                    if (!y.units.IsOne || (!x.units.IsOne && v.Imaginary != 0))
                        throw new GeneralException(Errors.UnitsMismatch);
                    // A negative base with a fractional exponent goes through Complex.Pow, so
                    // (-4)^0.5 gives about 2i.
                    var p = real && (u.Real >= 0 || v.Real == System.Math.Floor(v.Real)) ? System.Math.Pow(u.Real, v.Real) : Complex.Pow(u, v);
                    return Scalar(p, x.units.Pow(v.Real));
                // Logic operators treat any nonzero value as true and, through Real, need
                // dimensionless real operands.
                case "&":
                    return Bool(Real(a) != 0 && Real(b) != 0);
                case "|":
                    return Bool(Real(a) != 0 || Real(b) != 0);
                case "¤":
                    return Bool((Real(a) != 0) != (Real(b) != 0));
            }
            // From here on the units must match: 1 m + 2 m gives 3 m, while 1 m + 1 s gives
            // UnitsMismatch.
            if (!x.units.Same(y.units))
                throw new GeneralException(Errors.UnitsMismatch);
            switch (op)
            {
                case "+": return Scalar(u + v, x.units);
                case "-": return Scalar(u - v, x.units);
                // Equality compares the complex values exactly, with no tolerance.
                case "≡": case "=": return Bool(u == v);
                case "≠": return Bool(u != v);
            }
            // Ordering is defined only for real values.
            if (!real)
                throw new GeneralException(Errors.InvalidArgument);
            switch (op)
            {
                case "<": return Bool(u.Real < v.Real);
                case ">": return Bool(u.Real > v.Real);
                case "≤": return Bool(u.Real <= v.Real);
                case "≥": return Bool(u.Real >= v.Real);
            }
            throw new NotDefinedException(new Term(op, TermType.Operator, 2));
        }

        static TNumber MatrixBinary(string op, TNumber a, TNumber b, TMatrix ma, TMatrix mb)
        {
            // Matrices of the same shape are combined cell by cell. For ≡ and ≠ the cells are
            // compared with ≡, and the results are then checked for all true.
            if (ma != null && mb != null && (op == "+" || op == "-" || op == "≡" || op == "≠"))
            {
                if (ma.Rows != mb.Rows || ma.Cols != mb.Cols)
                    throw new GeneralException(Errors.DimensionsMismatch);
                var r = Map(ma, (c, i, j) => Binary(op == "≠" ? "≡" : op, c, mb.unit[i, j]));
                if (op == "+" || op == "-")
                    return r;
                bool all = true;
                foreach (var c in ((TMatrix)r.obj).unit)
                    all &= Real(c) != 0;
                // ≡ is true when every cell matched, and ≠ is true when at least one cell did not.
                return Bool(all == (op == "≡"));
            }
            if (op == "*" || (op == "/" && mb == null))
            {
                // A product with a scalar, or a matrix divided by a scalar, maps over each cell
                // with the scalar kept on its own side, so M/2 halves each cell.
                if (ma == null || mb == null)
                    return Map(ma ?? mb, (c, i, j) => ma == null ? Binary(op, a, c) : Binary(op, c, b));
                // Two columns of the same length give their dot product.
                if (ma.Cols == 1 && mb.Cols == 1 && ma.Rows == mb.Rows && ma.Rows > 1)
                    return Multiply(Transpose(ma), mb).unit[0, 0];
                return new TNumber(Multiply(ma, mb));
            }
            // Division by a matrix multiplies by its inverse, so 2/M is 2 times the inverse of M.
            if (op == "/")
                return Binary("*", a, Invert(b));
            if (op == "^" && mb == null)
            {
                // Only integer powers are allowed: M^0 gives the identity, and M^-2 multiplies the
                // inverse in twice; Identity rejects a non-square matrix.
                int k = Int(b);
                var r = Identity(ma);
                var m = k < 0 ? (TMatrix)Invert(a).obj : ma;
                for (int i = System.Math.Abs(k); i > 0; i--)
                    r = Multiply(r, m);
                return new TNumber(r);
            }
            // † is the cross product of two three-cell vectors, built from the 0-based index pairs
            // (1,2), (2,0) and (0,1).
            if (op == "†" && ma != null && mb != null && ma.unit.Length == 3 && mb.unit.Length == 3)
            {
                var p = Cells(ma);
                var q = Cells(mb);
                Func<int, int, TNumber> c = (i, j) => Binary("-", Binary("*", p[i], q[j]), Binary("*", p[j], q[i]));
                return Vector(c(1, 2), c(2, 0), c(0, 1));
            }
            throw new GeneralException(Errors.DimensionsMismatch);
        }

        static TNumber[] Cells(TMatrix m)
        {
            var r = new TNumber[m.unit.Length];
            int k = 0;
            // foreach over a two-dimensional array walks the rows in order, so the cells come out
            // row by row.
            foreach (var c in m.unit)
                r[k++] = c;
            return r;
        }

        static TNumber Map(TMatrix m, Func<TNumber, int, int, TNumber> f)
        {
            var r = new TNumber[m.Rows, m.Cols];
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++)
                    r[i, j] = f(m.unit[i, j], i, j);
            return new TNumber(new TMatrix(r));
        }

        static TMatrix Multiply(TMatrix a, TMatrix b)
        {
            if (a.Cols != b.Rows)
                throw new GeneralException(Errors.DimensionsMismatch);
            var r = new TNumber[a.Rows, b.Cols];
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < b.Cols; j++)
                {
                    // The sum starts as null rather than zero, so it takes the units of the first
                    // product instead of failing the unit check for addition.
                    TNumber s = null;
                    for (int k = 0; k < a.Cols; k++)
                    {
                        var p = Binary("*", a.unit[i, k], b.unit[k, j]);
                        s = s == null ? p : Binary("+", s, p);
                    }
                    r[i, j] = s;
                }
            return new TMatrix(r);
        }

        static TMatrix Identity(TMatrix m)
        {
            if (m.Rows != m.Cols)
                throw new GeneralException(Errors.NotSquareMatrix);
            var r = new TNumber[m.Rows, m.Rows];
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Rows; j++)
                    r[i, j] = Scalar(i == j ? 1 : 0);
            return new TMatrix(r);
        }

        static TMatrix Transpose(TMatrix m)
        {
            var r = new TNumber[m.Cols, m.Rows];
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++)
                    r[j, i] = m.unit[i, j];
            return new TMatrix(r);
        }

        /// <summary>
        /// The matrix as complex numbers; all cells must have the same units.
        /// </summary>
        static Complex[,] ToComplex(TMatrix m, out UnitSet u)
        {
            var r = new Complex[m.Rows, m.Cols];
            // The first cell's units are the reference, and a matrix with mixed units is rejected.
            u = AsScalar(m.unit[0, 0]).units;
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++)
                {
                    var d = AsScalar(m.unit[i, j]);
                    if (!d.units.Same(u))
                        throw new GeneralException(Errors.UnitsMismatch);
                    r[i, j] = d.Value;
                }
            return r;
        }

        static TNumber Invert(TNumber a)
        {
            var m = a.obj as TMatrix;
            if (m == null)
                return Binary("/", Scalar(1), a);
            UnitSet u;
            // Inverting a matrix whose cells are in unit u gives cells in u to the power -1, so a
            // matrix in m has an inverse in 1/m.
            var inv = MatrixMath.Inverse(ToComplex(m, out u));
            var r = new TNumber[m.Rows, m.Cols];
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++)
                    r[i, j] = Scalar(inv[i, j], u.Pow(-1));
            return new TNumber(new TMatrix(r));
        }

        /// <summary>
        /// The value with the element at the 1-based index set; a missing or too small vector or
        /// matrix grows, padded with zeros.
        /// </summary>
        internal static TNumber SetElement(TNumber current, int[] index, TNumber value)
        {
            var m = current == null ? null : current.obj as TMatrix;
            // Converts 1-based indices to 0-based; with one index the column is 0, so setting
            // element 3 addresses the third row of a column.
            int i = index[0] - 1, j = index.Length > 1 ? index[1] - 1 : 0;
            if (i < 0 || j < 0)
                throw new GeneralException(Errors.IndexOutOfRange);
            // The result grows to cover the index: setting element 3 of a two-cell column gives 3
            // rows, and a missing value starts from an empty matrix.
            int rows = System.Math.Max(i + 1, m == null ? 0 : m.Rows), cols = System.Math.Max(j + 1, m == null ? 0 : m.Cols);
            var r = new TNumber[rows, cols];
            for (int p = 0; p < rows; p++)
                for (int q = 0; q < cols; q++)
                    r[p, q] = m != null && p < m.Rows && q < m.Cols ? m.unit[p, q] : Scalar(0);
            r[i, j] = value;
            return new TNumber(new TMatrix(r));
        }

        TNumber Assign(Entry lhs, TNumber value)
        {
            if (scopes.Count == 0)
                scopes.Add(new Dictionary<string, TNumber>());
            var scope = scopes[scopes.Count - 1];
            // A plain name is bound in the innermost scope and hides any store definition of that
            // name for later lookups through this Calc.
            if (Count(lhs) == 0 && lhs.Type != TermType.Function)
                scope[lhs.Text] = value;
            else if (lhs.Text == Functions.El && Count(lhs) > 1)
            {
                TNumber cur;
                // The current vector is read from any scope or the store, but the grown copy is
                // written only to the innermost scope.
                TryLookup(lhs.Items[0].Text, out cur);
                scope[lhs.Items[0].Text] = SetElement(cur, Indices(lhs), value);
            }
            else
                throw new GeneralException(Errors.InvalidDefinition);
            return value;
        }

        internal int[] Indices(Entry el)
        {
            var r = new int[el.Items.Length - 1];
            // The first child is the vector itself and is skipped; each index expression must
            // evaluate to a whole number.
            for (int i = 0; i < r.Length; i++)
                r[i] = Int(Eval(el.Items[i + 1]));
            return r;
        }

        // Built-in functions with their argument counts (-1: any).
        internal static readonly Dictionary<string, int[]> BuiltIn = new Dictionary<string, int[]>
        {
            { "mat", new[] { -1 } }, { "line", new[] { -1 } }, { "el", new[] { 2, 3 } }, { "sum", new[] { 4 } },
            { "product", new[] { 4 } }, { "int", new[] { 4 } }, { "for", new[] { 3 } }, { "diff", new[] { 2, 3 } },
            { "solve", new[] { 2 } }, { "transpose", new[] { 1 } }, { "random", new[] { 1 } }, { "nthroot", new[] { 2 } },
            { "sqrt", new[] { 1 } }, { "invert", new[] { 1 } }, { "det", new[] { 1 } }, { "time", new[] { 1 } },
            { "sin", new[] { 1 } }, { "cos", new[] { 1 } }, { "tan", new[] { 1 } }, { "asin", new[] { 1 } },
            { "acos", new[] { 1 } }, { "atan", new[] { 1 } }, { "sinh", new[] { 1 } }, { "cosh", new[] { 1 } },
            { "tanh", new[] { 1 } }, { "exp", new[] { 1 } }, { "ln", new[] { 1 } }, { "log", new[] { 1, 2 } },
            { "abs", new[] { 1 } }
        };

        TNumber Function(Entry e, int n)
        {
            string name = e.Text;
            // User definitions are matched by name and exact argument count first, so a user
            // function hides a built-in only at its own argument count.
            var def = store == null ? null : store.Find(name, n);
            if (def != null)
                return CallUser(def, e.Items);
            int[] counts;
            if (!BuiltIn.TryGetValue(name, out counts))
                throw new NotDefinedException(TermOf(e));
            // A fixed list must contain the argument count; -1, used by mat and line, accepts any
            // count of at least two.
            if (counts[0] >= 0 && Array.IndexOf(counts, n) < 0 || counts[0] < 0 && n < 2)
                throw new GeneralException(Errors.ArgumentsCount);
            var it = e.Items;
            switch (name)
            {
                case "mat":
                case "line":
                    // mat takes its shape from the last two arguments, so mat(1;2;3;4;2;2) fills a
                    // 2×2 matrix row by row. line builds a column from all arguments except the
                    // last two.
                    int rows = name == "mat" ? Int(Eval(it[n - 2])) : n - 2, cols = name == "mat" ? Int(Eval(it[n - 1])) : 1;
                    if (rows * cols != n - 2 || rows < 1)
                        throw new GeneralException(Errors.DimensionsMismatch);
                    var cells = new TNumber[rows, cols];
                    for (int i = 0; i < n - 2; i++)
                    {
                        cells[i / cols, i % cols] = Eval(it[i]);
                        // Every cell must be a scalar, so a nested matrix gives
                        // DimensionsMismatch.
                        AsScalar(cells[i / cols, i % cols]);
                    }
                    return new TNumber(new TMatrix(cells));
                case "el":
                    var v = Eval(it[0]).obj as TMatrix;
                    var idx = Indices(e);
                    if (v == null)
                        throw new GeneralException(Errors.DimensionsMismatch);
                    int r = idx[0] - 1, c = 0;
                    // With one index, a row vector is indexed along its columns and a column
                    // vector along its rows.
                    if (idx.Length == 2)
                        c = idx[1] - 1;
                    else if (v.Rows == 1)
                    {
                        c = r;
                        r = 0;
                    }
                    if (r < 0 || c < 0 || r >= v.Rows || c >= v.Cols)
                        throw new GeneralException(Errors.IndexOutOfRange);
                    return v.unit[r, c];
                case "sum":
                case "product":
                    int from = Int(Eval(it[2])), to = Int(Eval(it[3]));
                    TNumber acc = null;
                    for (int k = from; k <= to; k++)
                    {
                        var t = Bound(it[1], Scalar(k), it[0]);
                        acc = acc == null ? t : Binary(name == "sum" ? "+" : "*", acc, t);
                    }
                    // An empty range (from > to) gives 0 for sum and 1 for product. Otherwise the
                    // accumulator starts from the first term, so its units are kept.
                    return acc ?? Scalar(name == "sum" ? 0 : 1);
                case "for":
                    var range = Eval(it[1]);
                    var m = range.obj as TMatrix;
                    TNumber last = null;
                    var scope = new Dictionary<string, TNumber>();
                    scopes.Add(scope);
                    try
                    {
                        // A matrix range iterates over its cells row by row, while a scalar runs
                        // the body once; the result is the value from the last pass.
                        foreach (var x in m == null ? new[] { range } : Cells(m))
                        {
                            scope[it[0].Text] = x;
                            last = Eval(it[2]);
                        }
                    }
                    finally
                    {
                        scopes.Remove(scope);
                    }
                    return last;
                case "int":
                    return Integral(it);
                case "diff":
                    TNumber x0;
                    // diff needs the variable to have a current value, which is the point where
                    // the derivative is taken.
                    if (!TryLookup(it[1].Text, out x0))
                        throw new NotDefinedException(TermOf(it[1]));
                    return Derivative(it[0], it[1], x0, n == 3 ? Int(Eval(it[2])) : 1);
                case "solve":
                    return Solve(it[0], it[1]);
            }
            var a = Eval(it[0]);
            switch (name)
            {
                case "transpose":
                    // transpose and det return a scalar unchanged.
                    return a.obj is TMatrix ? new TNumber(Transpose((TMatrix)a.obj)) : a;
                case "invert":
                    return Invert(a);
                case "det":
                    var dm = a.obj as TMatrix;
                    if (dm == null)
                        return a;
                    UnitSet du;
                    var det = MatrixMath.Det(ToComplex(dm, out du));
                    // The determinant of an n×n matrix in unit u carries u to the power n.
                    return Scalar(det, du.Pow(dm.Rows));
                case "random":
                    double rnd;
                    lock (random)
                        rnd = random.NextDouble();
                    // random(a) gives a uniform value from 0 up to a, with a's units.
                    return Binary("*", Scalar(rnd), a);
                case "time":
                    // time(a) gives the UTC seconds since the Unix epoch minus a, so time(t0)
                    // measures the seconds elapsed since an earlier time(0).
                    return Binary("-", Scalar((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds), a);
                case "nthroot":
                    double k = Real(a);
                    return Elementwise(Eval(it[1]), x =>
                    {
                        // An odd integer root of a negative real stays real: nthroot(3; -8) gives
                        // -2 instead of a complex principal root.
                        var p = x.Value.Imaginary == 0 && x.Value.Real < 0 && System.Math.Abs(k % 2) == 1
                            ? -System.Math.Pow(-x.Value.Real, 1 / k) : Pow(x.Value, 1 / k);
                        return Scalar(p, x.units.Pow(1 / k));
                    });
                case "log":
                    if (n == 2)
                        return Binary("/", Elementary("ln", a), Elementary("ln", Eval(it[1])));
                    break;
            }
            return Elementary(name, a);
        }

        static Complex Pow(Complex x, double p)
        {
            // Non-negative reals use Math.Pow, so they stay purely real.
            return x.Imaginary == 0 && x.Real >= 0 ? System.Math.Pow(x.Real, p) : Complex.Pow(x, p);
        }

        static TNumber Elementwise(TNumber a, Func<TDouble, TNumber> f)
        {
            var m = a.obj as TMatrix;
            return m == null ? f(AsScalar(a)) : Map(m, (c, i, j) => f(AsScalar(c)));
        }

        /// <summary>
        /// The elementary functions, cell by cell on matrices. Only sqrt and abs take units.
        /// </summary>
        static TNumber Elementary(string name, TNumber a)
        {
            return Elementwise(a, x =>
            {
                Complex v = x.Value;
                double re = v.Real;
                bool real = v.Imaginary == 0;
                // sqrt halves the unit exponents and abs keeps them; every other function needs a
                // dimensionless argument.
                if (name == "sqrt")
                    return Scalar(Pow(v, 0.5), x.units.Pow(0.5));
                if (name == "abs")
                    return Scalar(real ? System.Math.Abs(re) : v.Magnitude, x.units);
                if (!x.units.IsOne)
                    throw new GeneralException(Errors.UnitsMismatch);
                switch (name)
                {
                    case "sin": return Scalar(real ? System.Math.Sin(re) : Complex.Sin(v));
                    case "cos": return Scalar(real ? System.Math.Cos(re) : Complex.Cos(v));
                    case "tan": return Scalar(real ? System.Math.Tan(re) : Complex.Tan(v));
                    // asin and acos fall back to the complex forms outside [-1, 1], so asin(2) is
                    // complex instead of NaN.
                    case "asin": return Scalar(real && System.Math.Abs(re) <= 1 ? System.Math.Asin(re) : Complex.Asin(v));
                    case "acos": return Scalar(real && System.Math.Abs(re) <= 1 ? System.Math.Acos(re) : Complex.Acos(v));
                    case "atan": return Scalar(real ? System.Math.Atan(re) : Complex.Atan(v));
                    case "sinh": return Scalar(real ? System.Math.Sinh(re) : Complex.Sinh(v));
                    case "cosh": return Scalar(real ? System.Math.Cosh(re) : Complex.Cosh(v));
                    case "tanh": return Scalar(real ? System.Math.Tanh(re) : Complex.Tanh(v));
                    case "exp": return Scalar(real ? System.Math.Exp(re) : Complex.Exp(v));
                    // ln, and the default case log10, stay real only for positive reals; ln(-1)
                    // gives πi.
                    case "ln": return Scalar(real && re > 0 ? System.Math.Log(re) : Complex.Log(v));
                    default: return Scalar(real && re > 0 ? System.Math.Log10(re) : Complex.Log10(v));
                }
            });
        }

        /// <summary>
        /// Evaluates body with the bound variable set to value.
        /// </summary>
        TNumber Bound(Entry variable, TNumber value, Entry body)
        {
            // The binding lives in a new top scope that is removed even when the body throws, so
            // an evaluation error inside solve leaves no stale binding behind.
            var scope = new Dictionary<string, TNumber> { { variable.Text, value } };
            scopes.Add(scope);
            try
            {
                return Eval(body);
            }
            finally
            {
                scopes.Remove(scope);
            }
        }

        TNumber CallUser(Definition def, Entry[] args)
        {
            var c = new Calc(store, depth + 1);
            var scope = new Dictionary<string, TNumber>();
            for (int i = 0; i < args.Length; i++)
                scope[def.Variables[i][def.Variables[i].Length - 1].Text] = Eval(args[i]);
            c.scopes.Add(scope);
            return c.Eval(def.Result);
        }

        /// <summary>
        /// int(f, x, a, b) by adaptive Simpson quadrature.
        /// </summary>
        TNumber Integral(Entry[] it)
        {
            var a = AsScalar(Eval(it[2]));
            var b = AsScalar(Eval(it[3]));
            if (!a.units.Same(b.units))
                throw new GeneralException(Errors.UnitsMismatch);
            UnitSet fu = UnitSet.One;
            Func<double, Complex> f = t =>
            {
                // Each sample binds the variable to t with the lower limit's units; the units of
                // the last sampled value are kept for the result.
                var r = AsScalar(Bound(it[1], Scalar(t, a.units), it[0]));
                fu = r.units;
                return r.Value;
            };
            // The limits lose their units here, and Real still requires them to be real.
            double lo = Real(Scalar(a.Value)), hi = Real(Scalar(b.Value));
            Complex fa = f(lo), fb = f(hi), fm = f((lo + hi) / 2);
            // Simpson's rule over the whole interval gives the first estimate, which the recursion
            // refines.
            var whole = (hi - lo) / 6 * (fa + 4 * fm + fb);
            // The tolerance is 1e-12 relative to the first estimate, with an absolute floor of
            // 1e-12; the recursion stops after at most 40 halvings.
            var v = Simpson(f, lo, hi, fa, fm, fb, whole, 1e-12 * System.Math.Max(1, whole.Magnitude), 40);
            // The integral's units are the integrand's times the variable's, so integrating N over
            // m gives N·m.
            return Scalar(v, fu.Mul(a.units, 1));
        }

        static Complex Simpson(Func<double, Complex> f, double a, double b, Complex fa, Complex fm, Complex fb, Complex whole, double eps, int depth)
        {
            double m = (a + b) / 2, lm = (a + m) / 2, rm = (m + b) / 2;
            Complex flm = f(lm), frm = f(rm);
            var left = (m - a) / 6 * (fa + 4 * flm + fm);
            var right = (b - m) / 6 * (fm + 4 * frm + fb);
            var d = left + right - whole;
            // When the two halves agree with the whole to within 15·eps, or the depth runs out,
            // the Richardson term d/15 corrects the sum. Otherwise each half is refined with half
            // the tolerance.
            if (depth <= 0 || d.Magnitude <= 15 * eps)
                return left + right + d / 15;
            return Simpson(f, a, m, fa, flm, fm, left, eps / 2, depth - 1) + Simpson(f, m, b, fm, frm, fb, right, eps / 2, depth - 1);
        }

        /// <summary>
        /// diff(f, x, n) at the current value of x: the five-point central difference, applied n
        /// times.
        /// </summary>
        TNumber Derivative(Entry f, Entry x, TNumber x0, int n)
        {
            if (n <= 0)
                return Bound(x, x0, f);
            // The step is max(1, |x0|) times 1e-15^(1/(n+4)), about 1e-3 for n = 1. It carries x's
            // units, so x0 + k·h keeps the same units.
            var h = Binary("*", Scalar(System.Math.Max(1, System.Math.Abs(Real(x0, false))) * System.Math.Pow(1e-15, 1.0 / (n + 4))), Scalar(1, AsScalar(x0).units));
            Func<double, double, TNumber> at = (k, c) => Binary("*", Scalar(c), Derivative(f, x, Binary("+", x0, Binary("*", Scalar(k), h)), n - 1));
            // (f(x-2h) - 8f(x-h) + 8f(x+h) - f(x+2h)) / 12h, where each f is itself the (n-1)th
            // derivative, so the stencil is nested n times.
            var d = Binary("+", Binary("+", at(-2, 1), at(-1, -8)), Binary("+", at(1, 8), at(2, -1)));
            return Binary("/", d, Binary("*", Scalar(12), h));
        }

        /// <summary>
        /// solve(f, x): the real roots of f (or of lhs - rhs for an equation). A scan from -1e6
        /// to 1e6 finds sign changes, refined by bisection; failing that, Newton's method from
        /// the current value of x (or 1). One root gives a number, several a column vector.
        /// </summary>
        TNumber Solve(Entry f, Entry x)
        {
            TNumber guess;
            // Roots take the units of x's current value, or none when x is undefined.
            UnitSet u = TryLookup(x.Text, out guess) ? AsScalar(guess).units : UnitSet.One;
            // An equation a = b is solved as a - b = 0.
            bool eq = (f.Text == "≡" || f.Text == "=") && Count(f) == 2;
            Func<double, double> g = t =>
            {
                try
                {
                    var v = Bound(x, Scalar(t, u), eq ? f.Items[0] : f);
                    if (eq)
                        v = Binary("-", v, Bound(x, Scalar(t, u), f.Items[1]));
                    var c = AsScalar(v).Value;
                    // A result with a relevant imaginary part, or a GeneralException, counts as
                    // NaN, so that point never brackets a root.
                    return System.Math.Abs(c.Imaginary) > 1e-12 * System.Math.Abs(c.Real) ? double.NaN : c.Real;
                }
                catch (GeneralException)
                {
                    return double.NaN;
                }
            };
            // The sample points are 0 plus ±10^(k/100) for k from -600 to 600, which gives 2403
            // points in ascending order, spaced logarithmically from 1e-6 to 1e6 on each side.
            var pts = new List<double> { 0 };
            for (int k = -600; k <= 600; k++)
            {
                pts.Add(System.Math.Pow(10, k / 100.0));
                pts.Insert(0, -System.Math.Pow(10, k / 100.0));
            }
            var roots = new List<double>();
            double pa = pts[0], fa = g(pa);
            for (int k = 1; k < pts.Count; k++)
            {
                double pb = pts[k], fb = g(pb);
                // A sample that is exactly zero is a root, and a sign change between neighbours is
                // bisected.
                if (fa == 0)
                    roots.Add(pa);
                else if (fa * fb < 0)
                {
                    double lo = pa, hi = pb, flo = fa;
                    for (int i = 0; i < 200 && lo < hi; i++)
                    {
                        double mid = (lo + hi) / 2, fm = g(mid);
                        // Bisection stops when the midpoint equals an end in double precision or
                        // is exactly a zero.
                        if (mid == lo || mid == hi || fm == 0)
                        {
                            lo = hi = mid;
                            break;
                        }
                        // Keeps the half whose ends still have opposite signs.
                        if (fm * flo < 0)
                            hi = mid;
                        else
                        {
                            lo = mid;
                            flo = fm;
                        }
                    }
                    // A sign change across a pole is not a root.
                    if (System.Math.Abs(g(lo)) <= 1e-9 * System.Math.Max(1, System.Math.Max(System.Math.Abs(fa), System.Math.Abs(fb))))
                        roots.Add(lo);
                }
                pa = pb;
                fa = fb;
            }
            if (roots.Count == 0)
            {
                // Newton's method with a forward-difference slope, starting from x's current value
                // or 1, for at most 100 steps.
                double t = guess == null ? 1 : Real(guess, false);
                for (int i = 0; i < 100 && !double.IsNaN(t); i++)
                {
                    double ft = g(t), h = 1e-7 * System.Math.Max(1, System.Math.Abs(t));
                    if (ft == 0)
                        break;
                    t -= ft * h / (g(t + h) - ft);
                }
                // The Newton result is accepted only if its final residual is within 1e-10.
                if (double.IsNaN(t) || System.Math.Abs(g(t)) > 1e-10)
                    throw new GeneralException(Errors.NoSolution);
                roots.Add(t);
            }
            var r = new List<TNumber>();
            foreach (var t in roots)
                r.Add(Scalar(t, u));
            // One root gives a scalar, and several give a column vector in ascending order.
            return r.Count == 1 ? r[0] : Vector(r.ToArray());
        }
    }
}
