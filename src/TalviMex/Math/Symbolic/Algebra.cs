// Part of the symbolic stand-in (see Symbolic.cs): exact numbers and the sum-of-products normal form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// A number of the symbolic stand-in: an exact fraction N/D (D > 0) while it fits in a long,
    /// otherwise a double (D == 0).
    /// </summary>
    internal struct Num
    {
        public readonly long N, D;
        readonly double v;

        public Num(long n, long d)
        {
            // The sign moves to the numerator so that an exact value always has D > 0; for example
            // (3, -6) becomes (-3, 6) before reduction.
            if (d < 0)
            {
                n = -n;
                d = -d;
            }
            // Euclid's algorithm finds the gcd of |n| and d, so every exact Num is in lowest
            // terms: (-3, 6) gives gcd 3 and becomes -1/2. Mono.Key embeds exponents as text, so
            // equal values must print alike (2/4 and 1/2 both print as "1/2").
            long a = System.Math.Abs(n), b = d;
            while (b != 0)
            {
                long t = a % b;
                a = b;
                b = t;
            }
            if (a > 1)
            {
                n /= a;
                d /= a;
            }
            N = n;
            D = d;
            // With d == 0 the loop never runs, and n has been cut to ±1 (or is 0). The value
            // becomes inexact: NaN for 0/0, and +∞ or −∞ by the sign of n otherwise. For exact
            // values v stays 0 and Value divides N by D instead.
            v = d == 0 ? (n == 0 ? double.NaN : n * double.PositiveInfinity) : 0;
        }
        public Num(double value)
        {
            N = 0;
            D = 0;
            v = value;
        }

        public bool Exact { get { return D > 0; } }
        public double Value { get { return Exact ? (double)N / D : v; } }
        /// <summary>
        /// Only exact values with denominator 1 count as integers, so an inexact 2.0 is not one.
        /// </summary>
        public bool IsInteger { get { return D == 1; } }
        public int Sign { get { return System.Math.Sign(Value); } }
        /// <summary>
        /// IsZero and IsOne compare Value, so they hold for exact and inexact numbers alike.
        /// </summary>
        public bool IsZero { get { return Value == 0; } }
        public bool IsOne { get { return Value == 1; } }

        public static Num operator +(Num a, Num b)
        {
            // Exact operands are cross-multiplied in a checked block, so 1/2 + 1/3 = (3 + 2)/6 =
            // 5/6. On overflow the empty catch falls through to the double sum, so the result
            // loses exactness instead of failing.
            if (a.Exact && b.Exact)
                try
                {
                    checked { return new Num(a.N * b.D + b.N * a.D, a.D * b.D); }
                }
                catch (OverflowException)
                {
                }
            return new Num(a.Value + b.Value);
        }
        public static Num operator -(Num a)
        {
            return a.Exact ? new Num(-a.N, a.D) : new Num(-a.v);
        }
        public static Num operator *(Num a, Num b)
        {
            if (a.Exact && b.Exact)
                try
                {
                    // The constructor reduces the raw product, so 2/3 * 3/4 = 6/12 becomes 1/2.
                    // Overflow falls back to the double product, as in addition.
                    checked { return new Num(a.N * b.N, a.D * b.D); }
                }
                catch (OverflowException)
                {
                }
            return new Num(a.Value * b.Value);
        }

        /// <summary>
        /// b^e; false when both are exact and the power is not (e.g. 2^(1/2)).
        /// </summary>
        public static bool TryPow(Num b, Num e, out Num r)
        {
            // r starts as the double power. It stays the result when either side is inexact, or
            // when the exact product below overflows.
            r = new Num(System.Math.Pow(b.Value, e.Value));
            if (!b.Exact || !e.Exact)
                return true;
            long rn, rd;
            // For an exact exponent p/q, the q-th roots of both numerator and denominator must be
            // whole numbers. Example: 8/27 ^ (2/3) takes roots 2 and 3, then multiplies 2/3 by
            // itself twice to give 4/9. A negative p flips the base to rd/rn.
            if (!Root(b.N, e.D, out rn) || !Root(b.D, e.D, out rd))
                return false;
            Num x = new Num(1, 1), y = e.N < 0 ? new Num(rd, rn) : new Num(rn, rd);
            // The loop stops as soon as x turns inexact through overflow, and r then keeps the
            // double power.
            for (long k = System.Math.Abs(e.N); k > 0 && x.Exact; k--)
                x = x * y;
            if (x.Exact)
                r = x;
            return true;
        }

        static bool Root(long a, long q, out long r)
        {
            // The root is guessed by rounding the double root, keeping a's sign, and then checked
            // by raising it back with overflow checks. Root(-8, 3) gives -2 and -8 == -8, so it
            // succeeds; Root(2, 2) gives 1 and 1 != 2, so 2^(1/2) is not exact.
            r = (long)System.Math.Round(System.Math.Pow(System.Math.Abs(a), 1.0 / q)) * (a < 0 ? -1 : 1);
            if (a < 0 && q % 2 == 0)
                return false;
            long p = 1;
            try
            {
                for (long k = 0; k < q; k++)
                    p = checked(p * r);
            }
            catch (OverflowException)
            {
                return false;
            }
            return p == a;
        }

        public static bool TryParse(string text, out Num n)
        {
            n = default(Num);
            // Only text starting with a digit or '.' is read, so names and signed text fail;
            // callers apply a sign through the Negative flag.
            if (string.IsNullOrEmpty(text) || !(char.IsDigit(text[0]) || text[0] == '.'))
                return false;
            long num = 0, den = 1;
            bool point = false;
            // The digits form an integer numerator over 10^(digits after the point), so "1.25"
            // gives 125/100 = 5/4. A second point, any other character, or a numerator already
            // past 10^13 sends the whole text to ParseDouble, so 15 or more digits become a
            // double.
            foreach (char c in text)
            {
                if (c == '.' && !point)
                    point = true;
                else if (c >= '0' && c <= '9' && num < 10000000000000)
                {
                    num = num * 10 + (c - '0');
                    if (point)
                        den *= 10;
                }
                else
                    return ParseDouble(text, out n);
            }
            n = new Num(num, den);
            return true;
        }

        /// <summary>
        /// A number with 15 digits or more (e.g. a value the numeric engine wrote) is taken as a
        /// double, and as the fraction it rounds (denominator up to 10^6) if there is one.
        /// </summary>
        static bool ParseDouble(string text, out Num n)
        {
            double d;
            // Float style lets exponent forms such as "1E+20" parse. The returned flag reports
            // only whether parsing worked; n is set either way.
            bool ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            n = new Num(d);
            // These are continued-fraction convergents, with p/q = a·p1 + p0 over a·q1 + q0. For d
            // ≈ 0.333…: a = 0 gives 0/1, then x ≈ 3 and a = 3 gives 1/3, which lies within 5e-15
            // relative of d, so n becomes exactly 1/3.
            double x = d, p0 = 0, q0 = 1, p1 = 1, q1 = 0;
            for (int i = 0; i < 40 && q1 <= 1e6 && !double.IsInfinity(x); i++)
            {
                double a = System.Math.Floor(x), p = a * p1 + p0, q = a * q1 + q0;
                // The bounds keep q at most 10^6 and p small enough for the cast to long.
                if (q > 1e6 || System.Math.Abs(p) > 1e15)
                    break;
                if (System.Math.Abs(p / q - d) <= 5e-15 * System.Math.Abs(d))
                {
                    n = new Num((long)p, (long)q);
                    break;
                }
                p0 = p1;
                q0 = q1;
                p1 = p;
                q1 = q;
                // When x is whole, 1/0 gives infinity and the loop condition stops the search.
                x = 1 / (x - a);
            }
            return ok;
        }

        /// <summary>
        /// The text of the magnitude.
        /// </summary>
        public string AbsText()
        {
            // Only the magnitude is printed; NumItem and Product supply the sign and the
            // denominator. G15 output such as "1E+20" reads back through TryParse and ParseDouble.
            return Exact ? System.Math.Abs(N).ToString(CultureInfo.InvariantCulture)
                : System.Math.Abs(v).ToString("G15", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            // Mono.Key uses this text for exponents, so it must be the same for equal values.
            return Exact ? N + "/" + D : v.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A product of atoms raised to powers, keyed by the atoms' keys.
    /// </summary>
    internal sealed class Mono
    {
        /// <summary>
        /// The map runs from atom key to (atom, exponent). Ordinal sorting makes iteration order,
        /// and so Key, independent of the order in which factors were put.
        /// </summary>
        public readonly SortedDictionary<string, KeyValuePair<Numeric.MItem, Num>> F =
            new SortedDictionary<string, KeyValuePair<Numeric.MItem, Num>>(StringComparer.Ordinal);

        public string Key
        {
            get
            {
                // For factors with keys a and b, a^2 · b gives "a^2/1;b^1/1;". The empty product
                // gives "", which is the key of the constant term in Poly.
                var sb = new StringBuilder();
                foreach (var f in F)
                    sb.Append(f.Key).Append('^').Append(f.Value.Value).Append(';');
                return sb.ToString();
            }
        }

        public double Degree
        {
            get
            {
                // The degree is the sum of the exponent values, so a^2 · b^-1 has degree 1.
                // Compare uses it to order terms.
                double d = 0;
                foreach (var f in F)
                    d += f.Value.Value.Value;
                return d;
            }
        }

        /// <summary>
        /// Adds atom^e to this product; a number atom whose power is exact moves into the coefficient.
        /// </summary>
        public void Put(Numeric.MItem atom, Num e, ref Num coefficient)
        {
            string key = atom.Key;
            KeyValuePair<Numeric.MItem, Num> old;
            // An existing power of the same atom is merged and the entry removed. If the exponents
            // cancel (a · a^-1), the factor disappears.
            if (F.TryGetValue(key, out old))
                e = e + old.Value;
            F.Remove(key);
            Num n, p;
            // A number atom whose power is exact folds into the coefficient: 4^(1/2) multiplies
            // the coefficient by 2. A number like 2^(1/2) stays as a factor.
            if (atom.Type == Manager.TermType.Operand && Num.TryParse(atom.Text, out n))
            {
                // TryParse rejects signs, so the atom's Negative flag is applied here.
                if (atom.Negative)
                    n = -n;
                // Once the coefficient is inexact, the number is made a double so TryPow returns
                // the double power.
                if (!coefficient.Exact)
                    n = new Num(n.Value);
                if (Num.TryPow(n, e, out p))
                {
                    coefficient = coefficient * p;
                    return;
                }
            }
            if (!e.IsZero)
                F[key] = new KeyValuePair<Numeric.MItem, Num>(atom, e);
        }
    }

    /// <summary>
    /// A sum of coefficient * product terms, keyed by the products' keys: the normal form that the
    /// stand-in computes in (products are always distributed over sums).
    /// </summary>
    internal sealed class Poly
    {
        /// <summary>
        /// The map runs from Mono key to (coefficient, product). Add never stores a zero
        /// coefficient, so an empty T is the value 0.
        /// </summary>
        public readonly SortedDictionary<string, KeyValuePair<Num, Mono>> T =
            new SortedDictionary<string, KeyValuePair<Num, Mono>>(StringComparer.Ordinal);

        public static Poly Const(Num c)
        {
            return Of(c, new Mono());
        }

        public static Poly Of(Num c, Mono m)
        {
            var p = new Poly();
            p.Add(c, m);
            return p;
        }

        /// <summary>
        /// Put may fold a number atom, so Atom of a numeral yields a constant rather than a factor.
        /// </summary>
        public static Poly Atom(Numeric.MItem atom, Num e)
        {
            var m = new Mono();
            var c = new Num(1, 1);
            m.Put(atom, e, ref c);
            return Of(c, m);
        }

        void Add(Num c, Mono m)
        {
            string key = m.Key;
            KeyValuePair<Num, Mono> old;
            // Like terms meet under the same key and their coefficients add. A zero sum removes
            // the term, so 2x + (−2x) leaves nothing.
            if (T.TryGetValue(key, out old))
                c = c + old.Key;
            if (c.IsZero)
                T.Remove(key);
            else
                T[key] = new KeyValuePair<Num, Mono>(c, m);
        }

        public bool IsConstant(out Num c)
        {
            c = new Num(0, 1);
            // Any term with factors makes the Poly non-constant. Only the term with key "" has
            // none, so c is its coefficient, or 0 for an empty Poly.
            foreach (var t in T.Values)
            {
                if (t.Value.F.Count > 0)
                    return false;
                c = t.Key;
            }
            return true;
        }

        public Poly Add(Poly b)
        {
            // The result is a new Poly and neither operand changes. This matters because a
            // parameter's Poly in locals is handed out to every use of that parameter.
            var r = new Poly();
            foreach (var t in T.Values)
                r.Add(t.Key, t.Value);
            foreach (var t in b.T.Values)
                r.Add(t.Key, t.Value);
            return r;
        }

        public Poly Neg()
        {
            return Mul(Const(new Num(-1, 1)));
        }

        public Poly Mul(Poly b)
        {
            var r = new Poly();
            // Every pair of terms is multiplied, and Put merges like atoms and folds numbers. (x +
            // 1)(x − 1) gives x^2 − x + x − 1, and the ±x terms cancel in Add.
            foreach (var x in T.Values)
                foreach (var y in b.T.Values)
                {
                    Num c = x.Key * y.Key;
                    var m = new Mono();
                    foreach (var f in x.Value.F.Values)
                        m.Put(f.Key, f.Value, ref c);
                    foreach (var f in y.Value.F.Values)
                        m.Put(f.Key, f.Value, ref c);
                    r.Add(c, m);
                }
            return r;
        }

        public Poly Div(Poly b)
        {
            // For a one-term divisor, each exponent is negated. A sum divisor becomes an atom with
            // exponent −1 (see Pow), since −1 is not a small whole power.
            return Mul(b.Pow(Const(new Num(-1, 1))));
        }

        /// <summary>
        /// A power: numbers fold where exact, a product raises each factor, a sum is expanded for a
        /// small whole power, anything else stays a power.
        /// </summary>
        public Poly Pow(Poly e)
        {
            Num k;
            // An exponent that is not constant makes the whole power a single "^" atom of the
            // simplified trees.
            if (!e.IsConstant(out k))
                return Atom(Algebra.Op("^", Algebra.Simplify(this), Algebra.Simplify(e)), new Num(1, 1));
            if (T.Count == 1)
            {
                var r = new Poly();
                foreach (var t in T.Values)
                {
                    Num c;
                    var m = new Mono();
                    // If the coefficient has no exact power, it becomes a number atom raised to k
                    // with coefficient 1, while each factor's exponent is multiplied by k.
                    // (2x)^(1/2) therefore keeps 2^(1/2) · x^(1/2).
                    if (!Num.TryPow(t.Key, k, out c))
                    {
                        c = new Num(1, 1);
                        m.Put(Algebra.NumItem(t.Key), k, ref c);
                    }
                    foreach (var f in t.Value.F.Values)
                        m.Put(f.Key, f.Value * k, ref c);
                    r.Add(c, m);
                }
                return r;
            }
            if (T.Count == 0)
                return k.IsZero ? Const(new Num(1, 1)) : k.Sign > 0 ? this : Const(new Num(double.PositiveInfinity));
            // A sum raised to a whole power from 1 to 10 is expanded by repeated Mul, so (x + 1)^2
            // = x^2 + 2x + 1. Other powers leave the sum as one atom raised to k.
            if (k.IsInteger && k.N > 0 && k.N <= 10)
            {
                Poly r = this;
                for (long i = 1; i < k.N; i++)
                    r = r.Mul(this);
                return r;
            }
            return Atom(Algebra.Simplify(this), k);
        }
    }
}
