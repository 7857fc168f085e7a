// The symbolic part of the engine is a small stand-in, not a computer algebra system. It does what
// the worksheet asks of it: it substitutes known definitions, folds numbers (exact fractions stay
// fractions), collects like terms, distributes products over sums (so `expand` and the EXPAND
// action work) and differentiates with `diff(f, x[, n])`. Anything else comes back unchanged.
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math.Numeric;

namespace TalviMex.Math.Symbolic
{
    public static class Expression
    {
        /// <summary>
        /// The preprocessed terms (units in base units), simplified.
        /// </summary>
        public static MItem SimplifyEx(Term[] terms, Store store)
        {
            // Preprocessing runs before conversion, and numeric is false, so functions of exact
            // numbers fold only to whole results (see Opaque).
            return Algebra.Simplify(Algebra.Eval(Converter.ToMItem(Decision.Preprocessing(Entry.Create(terms), store)), store, false));
        }
    }

    public static class Converter
    {
        /// <summary>
        /// The tree as an MItem, without display brackets.
        /// </summary>
        public static MItem ToMItem(Entry entry)
        {
            // A null child list is treated as a leaf.
            var items = entry.Items ?? new Entry[0];
            // A bracket around a single child is dropped recursively, so ((x)) becomes x.
            if (entry.Type == TermType.Bracket && items.Length == 1)
                return ToMItem(items[0]);
            var result = new MItem[items.Length];
            for (int i = 0; i < items.Length; i++)
                result[i] = ToMItem(items[i]);
            return new MItem(result, entry.Text, entry.Type, TermOrigin.Undefined, false, false, false);
        }
    }

    /// <summary>
    /// Turns MItem trees into the normal form (Poly) and back.
    /// </summary>
    internal sealed class Algebra
    {
        /// <summary>
        /// The store supplies the definitions; when it is null, Find returns nothing and names stay
        /// atoms.
        /// </summary>
        readonly Store store;
        /// <summary>
        /// When set, Opaque folds every function of constant arguments to a double.
        /// </summary>
        readonly bool numeric;
        /// <summary>
        /// The bindings of parameters, or of diff's free variable, are in scope. Substitute and
        /// Diff swap in a new dictionary and restore the old one afterwards.
        /// </summary>
        Dictionary<string, Poly> locals = new Dictionary<string, Poly>();
        /// <summary>
        /// This counts nested Substitute calls; Find gives up past 50.
        /// </summary>
        int depth;

        Algebra(Store store, bool numeric)
        {
            this.store = store;
            this.numeric = numeric;
        }

        public static MItem Calculate(Entry entry, Store store)
        {
            return Simplify(Eval(Converter.ToMItem(entry), store, false));
        }

        /// <summary>
        /// The normal form of an item; with a store its definitions are substituted, and numeric
        /// folds every function of numbers.
        /// </summary>
        public static Poly Eval(MItem item, Store store, bool numeric)
        {
            return new Algebra(store, numeric).Eval(item);
        }

        static readonly Num one = new Num(1, 1);

        Poly Eval(MItem m)
        {
            Poly r = EvalNode(m);
            // The node's Negative and Inverse flags are applied after its content is evaluated,
            // which is why atoms built in EvalNode carry no flags.
            if (m.Negative)
                r = r.Neg();
            if (m.Inverse)
                r = Poly.Const(one).Div(r);
            return r;
        }

        Poly EvalNode(MItem m)
        {
            var a = m.Items;
            Num n;
            Poly p;
            if (m.Type == TermType.Operand)
            {
                // Numerals come first, so a definition cannot shadow a number. Parameters in
                // locals come before store definitions, and an unknown name becomes a fresh atom
                // with power 1.
                if (Num.TryParse(m.Text, out n))
                    return Poly.Const(n);
                if (locals.TryGetValue(m.Text, out p))
                    return p;
                var def = Find(m.Text, 0);
                return def != null ? Substitute(def, new Poly[0]) : Poly.Atom(new MItem(m.Text), one);
            }
            if (m.Type == TermType.Bracket && a.Length == 1)
                return Eval(a[0]);
            if (m.Type == TermType.Operator && a.Length == 1 && (m.Text == "-" || m.Text == "+"))
                return m.Text == "-" ? Eval(a[0]).Neg() : Eval(a[0]);
            if (m.Type == TermType.Operator && a.Length == 2)
                switch (m.Text)
                {
                    case "+": return Eval(a[0]).Add(Eval(a[1]));
                    // Subtraction adds the negated right side. Operator text not listed here falls
                    // through to Opaque.
                    case "-": return Eval(a[0]).Add(Eval(a[1]).Neg());
                    case "*": return Eval(a[0]).Mul(Eval(a[1]));
                    case "/": return Eval(a[0]).Div(Eval(a[1]));
                    case "^": return Eval(a[0]).Pow(Eval(a[1]));
                }
            if (m.Type == TermType.Function)
            {
                if (m.Text == "expand" && a.Length == 1)
                    return Eval(a[0]);
                // The variable must be a name; otherwise the call goes on to definition lookup or
                // Opaque.
                if (m.Text == "diff" && (a.Length == 2 || a.Length == 3) && a[1].IsName)
                    return Diff(a);
                // Lookup matches arity, so f(x) and f(x, y) are separate definitions. Arguments
                // are evaluated in the caller's scope before they are bound.
                var def = Find(m.Text, a.Length);
                if (def != null)
                {
                    var args = new Poly[a.Length];
                    for (int i = 0; i < a.Length; i++)
                        args[i] = Eval(a[i]);
                    return Substitute(def, args);
                }
            }
            return Opaque(m.Text, m.Type, m.Origin, a);
        }

        /// <summary>
        /// A node the normal form does not cover: its arguments are simplified, and a function of
        /// numbers is folded when the result is a whole number, an argument is inexact or numeric
        /// is set.
        /// </summary>
        Poly Opaque(string text, TermType type, TermOrigin origin, MItem[] a)
        {
            var items = new MItem[a.Length];
            var values = new double[a.Length];
            bool constant = true, exact = true;
            for (int i = 0; i < a.Length; i++)
            {
                Num n;
                Poly p = Eval(a[i]);
                // The constant arguments' values are collected, and exact records whether all of
                // them are exact fractions.
                if (p.IsConstant(out n))
                {
                    values[i] = n.Value;
                    exact &= n.Exact;
                }
                else
                    constant = false;
                items[i] = Simplify(p);
            }
            // Apply runs only when every argument is constant. NaN means no fold: an unknown
            // function, a wrong arity, or a domain error such as ln(−1).
            double v = constant ? Apply(text, values) : double.NaN;
            if (!double.IsNaN(v))
            {
                if (numeric || !exact)
                    return Poly.Const(new Num(v));
                // Exact arguments fold only to a whole number below 10^15: sqrt(4) gives 2 and
                // cos(0) gives 1, but sqrt(2) stays sqrt(2).
                if (System.Math.Abs(v) < 1e15 && System.Math.Abs(v - System.Math.Round(v)) < 1e-12 * System.Math.Max(1, System.Math.Abs(v)))
                    return Poly.Const(new Num((long)System.Math.Round(v), 1));
            }
            return Poly.Atom(new MItem(items, text, type, origin, false, false, false), one);
        }

        static double Apply(string f, double[] x)
        {
            // Only one-argument functions are known, so any other arity is left unfolded.
            if (x.Length != 1)
                return double.NaN;
            double a = x[0];
            switch (f)
            {
                case "sin": return System.Math.Sin(a);
                case "cos": return System.Math.Cos(a);
                case "tan": return System.Math.Tan(a);
                case "asin": return System.Math.Asin(a);
                case "acos": return System.Math.Acos(a);
                case "atan": return System.Math.Atan(a);
                case "sinh": return System.Math.Sinh(a);
                case "cosh": return System.Math.Cosh(a);
                case "tanh": return System.Math.Tanh(a);
                case "exp": return System.Math.Exp(a);
                case "ln": return System.Math.Log(a);
                case "log": return System.Math.Log10(a);
                case "abs": return System.Math.Abs(a);
                case "sqrt": return System.Math.Sqrt(a);
                case "!":
                    // Factorial accepts whole values from 0 to 170, since 171! exceeds the double
                    // range. For 5 the loop multiplies 2·3·4·5 = 120, and 0 and 1 give 1.
                    if (a < 0 || a > 170 || a != System.Math.Floor(a))
                        return double.NaN;
                    double r = 1;
                    for (int i = 2; i <= a; i++)
                        r *= i;
                    return r;
            }
            return double.NaN;
        }

        /// <summary>
        /// The definition's result with its parameters bound to args. Nested substitutions stop at a
        /// depth of 50, so a recursive definition stays a name.
        /// </summary>
        Poly Substitute(Definition def, Poly[] args)
        {
            var saved = locals;
            // The body sees only its own parameters, not the caller's bindings. Each parameter
            // name is the text of the last term of its variable. Find's arity match makes args fit
            // Variables, and with no args Variables is never read.
            locals = new Dictionary<string, Poly>();
            for (int i = 0; i < args.Length; i++)
                locals[def.Variables[i][def.Variables[i].Length - 1].Text] = args[i];
            depth++;
            Poly p = Eval(Converter.ToMItem(def.Result));
            depth--;
            locals = saved;
            return p;
        }

        Definition Find(string name, int args)
        {
            // Past depth 50, the lookup fails, so the name stays an atom.
            if (store == null || depth > 50)
                return null;
            // The store's definitions in the order they were made; the last one counts.
            var shared = store.Shared;
            // The search runs backwards, so the latest matching definition wins; one without a
            // result or with another parameter count is skipped.
            for (int i = shared.Count - 1; i >= 0; i--)
            {
                var d = shared[i];
                if (d.Name != null && d.Name.Text == name && d.Result != null && (d.Variables == null ? 0 : d.Variables.Length) == args)
                    return d;
            }
            return null;
        }

        /// <summary>
        /// diff(f, x[, n]): f is differentiated with x free; a value of x is put in afterwards.
        /// </summary>
        Poly Diff(MItem[] a)
        {
            string x = a[1].Text;
            Num n = one;
            // The optional order must evaluate to a whole constant of at least 0; otherwise the
            // whole call stays an unevaluated diff node. An order of 0 returns f as evaluated.
            if (a.Length == 3 && (!Eval(a[2]).IsConstant(out n) || !n.IsInteger || n.N < 0))
                return Opaque("diff", TermType.Function, TermOrigin.BuiltIn, a);
            var saved = locals;
            // Binding x to itself in a copy of locals keeps a parameter or definition named x from
            // being substituted into f.
            locals = new Dictionary<string, Poly>(locals);
            locals[x] = Poly.Atom(new MItem(x), one);
            Poly f = Eval(a[0]);
            locals = saved;
            for (long i = 0; i < n.N; i++)
                f = Diff(f, x);
            // If x has a value in the calling scope, the derivative's tree is evaluated again to
            // put it in. With x defined as 2, diff(x^3, x) gives 3x^2 and then 12.
            return locals.ContainsKey(x) || Find(x, 0) != null ? Eval(Simplify(f)) : f;
        }

        Poly Diff(Poly p, string x)
        {
            var r = Poly.Const(new Num(0, 1));
            // The product rule runs over each term's factors. For 3x^2 with atom x: d = 1, c = 3·2
            // = 6, the exponent drops to 1, and the result is 6x.
            foreach (var t in p.T.Values)
                foreach (var f in t.Value.F)
                {
                    Poly d = DiffAtom(f.Value.Key, x);
                    // Factors that do not depend on x contribute nothing; an empty Poly is zero.
                    if (d.T.Count == 0)
                        continue;
                    // c * e * atom^(e-1) * (the other factors) * atom'
                    Num c = t.Key * f.Value.Value;
                    var m = new Mono();
                    foreach (var g in t.Value.F.Values)
                        m.Put(g.Key, g.Key == f.Value.Key ? g.Value + new Num(-1, 1) : g.Value, ref c);
                    r = r.Add(Poly.Of(c, m).Mul(d));
                }
            return r;
        }

        Poly DiffAtom(MItem atom, string x)
        {
            var zero = Poly.Const(new Num(0, 1));
            if (!atom.ContainsVariable(new List<MItem> { new MItem(x) }))
                return zero;
            // An operand atom that contains x is x itself.
            if (atom.Type == TermType.Operand)
                return Poly.Const(one);
            var a = atom.Items;
            if (atom.Type == TermType.Operator && atom.Text == "^" && a.Length == 2)
            {
                // (u^v)' = u^v * (v' ln u + v u' / u)
                Poly u = Eval(a[0]), v = Eval(a[1]);
                return Poly.Atom(atom, one).Mul(Diff(v, x).Mul(Fn("ln", u)).Add(v.Mul(Diff(u, x)).Div(u)));
            }
            // A sum kept as an atom (for example from (x + 1)^(1/2)) is evaluated back into a Poly
            // and differentiated. Diff(Poly) supplies the outer e·atom^(e−1).
            if (atom.Type == TermType.Operator && atom.Text == "+")
                return Diff(Eval(atom), x);
            if (atom.Type == TermType.Function && a.Length == 1)
            {
                Poly u = Eval(a[0]), du = Diff(u, x), k = null;
                // sq = 1 − u² feeds asin and acos as (1 − u²)^(−1/2). Each k is the outer
                // derivative at u, multiplied by du by the chain rule.
                var half = Poly.Const(new Num(1, 2));
                var sq = Poly.Const(one).Add(u.Mul(u).Neg());
                switch (atom.Text)
                {
                    case "sin": k = Fn("cos", u); break;
                    case "cos": k = Fn("sin", u).Neg(); break;
                    case "tan": k = Fn("cos", u).Pow(Poly.Const(new Num(-2, 1))); break;
                    case "exp": k = Fn("exp", u); break;
                    case "ln": k = Poly.Const(one).Div(u); break;
                    case "log": k = Poly.Const(one).Div(u.Mul(Fn("ln", Poly.Const(new Num(10, 1))))); break;
                    case "sqrt": k = half.Div(Fn("sqrt", u)); break;
                    case "asin": k = sq.Pow(half.Neg()); break;
                    case "acos": k = sq.Pow(half.Neg()).Neg(); break;
                    case "atan": k = Poly.Const(one).Div(Poly.Const(one).Add(u.Mul(u))); break;
                    case "sinh": k = Fn("cosh", u); break;
                    case "cosh": k = Fn("sinh", u); break;
                    case "tanh": k = Fn("cosh", u).Pow(Poly.Const(new Num(-2, 1))); break;
                }
                if (k != null)
                    return k.Mul(du);
            }
            // Any other atom becomes an unevaluated diff(atom, x) node, which is what repeated
            // differentiation wraps again.
            return Poly.Atom(new MItem(new[] { atom, new MItem(x) }, "diff", TermType.Function, TermOrigin.BuiltIn, false, false, false), one);
        }

        Poly Fn(string name, Poly u)
        {
            // Going through Opaque lets numeric arguments fold: Fn("cos", 0) gives 1, while ln(10)
            // stays symbolic because it is not whole.
            return Opaque(name, TermType.Function, TermOrigin.BuiltIn, new[] { Simplify(u) });
        }

        public static MItem Op(string text, params MItem[] items)
        {
            return new MItem(items, text, TermType.Operator, TermOrigin.Undefined, false, false, false);
        }

        static MItem Negate(MItem a)
        {
            // Only the Negative flag flips; items, text, type, origin and Inverse are kept.
            return new MItem(a.Items, a.Text, a.Type, a.Origin, !a.Negative, a.Inverse, false);
        }

        public static MItem NumItem(Num c)
        {
            MItem r = new MItem(c.AbsText());
            // An exact fraction prints as "N" / "D", and a negative value sets the Negative flag
            // on the whole node, so −3/4 becomes the negated ("3" / "4").
            if (c.Exact && c.D != 1)
                r = Op("/", r, new MItem(c.D.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return c.Sign < 0 ? Negate(r) : r;
        }

        /// <summary>
        /// The normal form as a tree: terms by falling degree, then by key, the number last; in a
        /// term the coefficient comes first and negative powers go below a "/".
        /// </summary>
        public static MItem Simplify(Poly p)
        {
            var terms = new List<KeyValuePair<Num, Mono>>(p.T.Values);
            terms.Sort((x, y) => Compare(x.Value, y.Value));
            MItem r = null;
            foreach (var t in terms)
            {
                // The first term keeps its sign in the coefficient, and later negative terms join
                // with "-" on their magnitude. Sorted x^2, −2x, 1 gives ((x^2 − 2·x) + 1).
                bool minus = r != null && t.Key.Sign < 0;
                MItem item = Product(minus ? -t.Key : t.Key, t.Value);
                r = r == null ? item : Op(minus ? "-" : "+", r, item);
            }
            // An empty Poly is the number 0.
            return r ?? new MItem(0);
        }

        /// <summary>
        /// The number last, higher degrees first, then by atom and with higher powers first.
        /// </summary>
        static int Compare(Mono x, Mono y)
        {
            // false sorts before true, so terms with factors come before the constant.
            int c = (x.F.Count == 0).CompareTo(y.F.Count == 0);
            if (c == 0)
                c = y.Degree.CompareTo(x.Degree);
            var a = new List<KeyValuePair<string, KeyValuePair<MItem, Num>>>(x.F);
            var b = new List<KeyValuePair<string, KeyValuePair<MItem, Num>>>(y.F);
            // Factors are compared pairwise by key and then by higher power first; if all shared
            // pairs are equal, the product with fewer factors comes first.
            for (int k = 0; c == 0 && k < a.Count && k < b.Count; k++)
            {
                c = string.CompareOrdinal(a[k].Key, b[k].Key);
                if (c == 0)
                    c = b[k].Value.Value.Value.CompareTo(a[k].Value.Value.Value);
            }
            return c != 0 ? c : a.Count.CompareTo(b.Count);
        }

        static MItem Product(Num c, Mono m)
        {
            var num = new List<MItem>();
            var den = new List<MItem>();
            // The work uses the magnitude, and the sign goes onto the first numerator item at the
            // end.
            Num a = c.Sign < 0 ? -c : c;
            if (a.Exact)
            {
                // A coefficient of 1 is omitted unless the term has no factors. Example: −3/4 ·
                // x^2 · y^−1 gives num [3, x^2] and den [4, y], hence (−3·x^2) / (4·y).
                if (a.N != 1 || m.F.Count == 0)
                    num.Add(new MItem(a.AbsText()));
                if (a.D != 1)
                    den.Add(new MItem(a.D.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            else if (!a.IsOne || m.F.Count == 0)
                num.Add(NumItem(a));
            foreach (var f in m.F.Values)
            {
                // Negative powers go into the denominator with their sign dropped, and power 1
                // shows as the bare atom.
                Num e = f.Value.Sign < 0 ? -f.Value : f.Value;
                (f.Value.Sign < 0 ? den : num).Add(e.IsOne ? f.Key : Op("^", f.Key, NumItem(e)));
            }
            // With nothing above the line, as in 1/x, the numerator is 1.
            if (num.Count == 0)
                num.Add(new MItem(1));
            if (c.Sign < 0)
                num[0] = Negate(num[0]);
            MItem r = Chain(num);
            return den.Count == 0 ? r : Op("/", r, Chain(den));
        }

        static MItem Chain(List<MItem> items)
        {
            // A left-nested "*" chain; callers always pass at least one item.
            MItem r = items[0];
            for (int i = 1; i < items.Count; i++)
                r = Op("*", r, items[i]);
            return r;
        }
    }
}
