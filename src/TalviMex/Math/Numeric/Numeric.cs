/*
 * Turns evaluated postfix expressions into values with units and formats those values back into
 * postfix terms. Expression.Calculate evaluates through Calc and wraps the result in a TNumber,
 * whose entry is either a scalar TDouble or a TMatrix of TNumber cells. Units travel as an
 * immutable UnitSet that maps unit names to exponents. The Units property converts a UnitSet to
 * and from an MItem. Format writes a real number as a plain number, a fraction or scientific
 * notation, depending on its fields. TDouble and TMatrix use Format to build their terms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    public static class Expression
    {
        /// <summary>
        /// Evaluates a postfix array as it is: no preprocessing, so unit names stay as they are
        /// ("'N" gives 1 with the units N).
        /// </summary>
        public static TNumber Calculate(Term[] terms, ActionContext context)
        {
            // Returns a copy of the evaluated entry, so changing units on the result does not
            // touch the object Calc returned; a context that is not a Store reaches Calc as null.
            return new Calc(context as Store).Eval(Entry.Create(terms)).Copy();
        }
    }

    public class TNumber
    {
        public BaseEntry obj;

        public TNumber(BaseEntry obj)
        {
            this.obj = obj;
        }

        public static TNumber operator *(TNumber a, TNumber b)
        {
            return Calc.Binary("*", a, b);
        }

        internal TNumber Copy()
        {
            return new TNumber(obj.Copy());
        }

        public override string ToString()
        {
            return TermsConverter.ToString(obj.ToTerms());
        }
    }

    public abstract class BaseEntry
    {
        /// <summary>
        /// Starts as the shared empty set, so an entry built without units reports IsOne.
        /// </summary>
        internal UnitSet units = UnitSet.One;

        /// <summary>
        /// The units as an MItem: Constants.One itself when there are none. Setting it takes the
        /// units (and any numeric factor) from the MItem's postfix terms.
        /// </summary>
        public virtual MItem Units
        {
            get
            {
                // The UnitsOf override is used, so a matrix reports its common cell units here.
                var u = UnitsOf();
                if (u.IsOne)
                    return Constants.One;
                var terms = new List<Term>();
                UnitsManager.AppendProduct(terms, 1, u.Items);
                return TalviMex.Math.Symbolic.Converter.ToMItem(Entry.Create(terms.ToArray()));
            }
            set
            {
                double k;
                // Parse yields both the units and a numeric factor, and SetUnits scales the value
                // by that factor; setting "1000 'm" (postfix "1000 'm *") gives units 'm with the
                // value multiplied by 1000.
                SetUnits(UnitSet.Parse(value, out k), k);
            }
        }

        internal virtual UnitSet UnitsOf()
        {
            return units;
        }

        internal abstract void SetUnits(UnitSet u, double factor);
        internal abstract BaseEntry Copy();
        internal abstract void Append(List<Term> terms, Format f);

        /// <summary>
        /// Terms with up to 15 significant digits, no fractions.
        /// </summary>
        public Term[] ToTerms()
        {
            // Defaults: 15 significant digits, scientific notation once the decimal exponent
            // reaches ±15, no fractions, trailing zeros dropped, halves rounded away from zero.
            return ToTerms(15, 15, FractionsType.None, false, true, MidpointRounding.AwayFromZero);
        }

        public Term[] ToTerms(int decimalPlaces, int exponentialThreshold, FractionsType fractionsType, bool trailingZeros, bool significantDigits, MidpointRounding rounding)
        {
            if (fractionsType == FractionsType.Default)
                fractionsType = GlobalProfile.FractionsTypeNumeric;
            var terms = new List<Term>();
            Append(terms, new Format
            {
                Places = decimalPlaces, Threshold = exponentialThreshold, Fractions = fractionsType,
                TrailingZeros = trailingZeros, Significant = significantDigits, Rounding = rounding
            });
            return terms.ToArray();
        }

        /// <summary>
        /// Round-trip terms, used to put a stored value back into an expression.
        /// </summary>
        internal Term[] ExactTerms()
        {
            var terms = new List<Term>();
            // Exact makes Format.Real use round-trip "R" text, so the stored double can be read
            // back unchanged.
            Append(terms, new Format { Exact = true, Fractions = FractionsType.None });
            return terms.ToArray();
        }
    }

    public class TMatrix : BaseEntry
    {
        public TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        internal int Rows { get { return unit.GetLength(0); } }
        internal int Cols { get { return unit.GetLength(1); } }

        /// <summary>
        /// The units shared by all cells, or none.
        /// </summary>
        internal override UnitSet UnitsOf()
        {
            // The first cell sets the candidate and any later mismatch gives no units; cells in
            // 'm, 'm and 's therefore report One, and an empty matrix also gives One.
            UnitSet u = null;
            foreach (var c in unit)
            {
                var cu = c.obj.UnitsOf();
                if (u != null && !u.Same(cu))
                    return UnitSet.One;
                u = cu;
            }
            return u ?? UnitSet.One;
        }

        internal override void SetUnits(UnitSet u, double factor)
        {
            foreach (var c in unit)
                c.obj.SetUnits(u, factor);
        }

        internal override BaseEntry Copy()
        {
            var m = new TNumber[Rows, Cols];
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    m[i, j] = unit[i, j].Copy();
            return new TMatrix(m);
        }

        internal override void Append(List<Term> terms, Format f)
        {
            // Enumerating a 2D array visits cells row by row, so a 2x3 matrix writes six cell
            // groups, then "2", "3" and the Mat function with 8 arguments.
            foreach (var c in unit)
                c.obj.Append(terms, f);
            terms.Add(new Term(Rows.ToString(), TermType.Number, 0));
            terms.Add(new Term(Cols.ToString(), TermType.Number, 0));
            terms.Add(new Term(Functions.Mat, TermType.Function, Rows * Cols + 2));
        }
    }

    /// <summary>
    /// A scalar: a complex value (real when Im is 0) with units, or a string when isText is set.
    /// </summary>
    public class TDouble : BaseEntry
    {
        public bool isText;
        internal Complex Value;
        internal string Text;

        internal TDouble(Complex value, UnitSet units)
        {
            this.Value = value;
            // A null units argument becomes the empty set, so units is never null for a numeric
            // value.
            this.units = units ?? UnitSet.One;
        }

        internal TDouble(string text)
        {
            this.isText = true;
            this.Text = text;
        }

        internal override void SetUnits(UnitSet u, double factor)
        {
            this.units = u;
            // The factor scales real and imaginary parts alike, so a value set to "1000 'm" grows
            // a thousandfold.
            this.Value *= factor;
        }

        internal override BaseEntry Copy()
        {
            return isText ? new TDouble(Text) : new TDouble(Value, units);
        }

        internal override void Append(List<Term> terms, Format f)
        {
            if (isText)
            {
                // Text is wrapped in double quotes and written without units.
                terms.Add(new Term("\"" + Text + "\"", TermType.Text, 0));
                return;
            }
            double re = Value.Real, im = Value.Imaginary;
            // Rounding noise of complex arithmetic, and a part that rounds to 0, are not shown.
            if (System.Math.Abs(im) <= 1e-14 * System.Math.Abs(re) || f.ShowsZero(im))
                im = 0;
            if (System.Math.Abs(re) <= 1e-14 * System.Math.Abs(im) || im != 0 && f.ShowsZero(re))
                re = 0;
            // The real part is written when it is nonzero or when nothing else would be, so 0
            // prints as "0".
            bool hasRe = re != 0 || im == 0;
            if (hasRe)
                f.Real(terms, re);
            if (im != 0)
            {
                // With a real part, a negative imaginary part is written as its magnitude followed
                // by a binary minus: 3-2i becomes "3 2 i * -", and -i alone becomes "i -".
                bool sub = hasRe && im < 0;
                if (System.Math.Abs(im) != 1)
                {
                    f.Real(terms, sub ? -im : im);
                    terms.Add(new Term("i", TermType.Operand, 0));
                    terms.Add(new Term("*", TermType.Operator, 2));
                }
                else
                {
                    terms.Add(new Term("i", TermType.Operand, 0));
                    if (im < 0 && !sub)
                        terms.Add(new Term("-", TermType.Operator, 1));
                }
                if (hasRe)
                    terms.Add(new Term(sub ? "-" : "+", TermType.Operator, 2));
            }
            if (!units.IsOne)
                UnitsManager.AppendProduct(terms, 1, units.Items, true);
        }
    }

    /// <summary>
    /// Units as names with exponents, e.g. 'kg^1 'm^1 's^-2. Immutable.
    /// </summary>
    internal sealed class UnitSet
    {
        public static readonly UnitSet One = new UnitSet(new SortedDictionary<string, double>(StringComparer.Ordinal));
        /// <summary>
        /// Keys are unit names, including their leading apostrophe; values are exponents. A
        /// dictionary is never changed after construction, and every operation builds a new one.
        /// </summary>
        readonly SortedDictionary<string, double> e;

        UnitSet(SortedDictionary<string, double> e)
        {
            this.e = e;
        }

        public static UnitSet Of(string name)
        {
            return One.Mul(name, 1);
        }

        public bool IsOne { get { return e.Count == 0; } }
        public IEnumerable<KeyValuePair<string, double>> Items { get { return e; } }

        UnitSet Mul(string name, double k)
        {
            var d = new SortedDictionary<string, double>(e, StringComparer.Ordinal);
            double v;
            d.TryGetValue(name, out v);
            // Rounding to 12 places lets fractional exponents such as 1/3 and 2/3 cancel exactly;
            // a zero exponent removes the name, so 'm times 'm^-1 leaves an empty, IsOne set.
            v = System.Math.Round(v + k, 12);
            if (v == 0)
                d.Remove(name);
            else
                d[name] = v;
            return new UnitSet(d);
        }

        /// <summary>
        /// this * b^k
        /// </summary>
        public UnitSet Mul(UnitSet b, double k)
        {
            var r = this;
            // Adds k times each exponent of b; 'kg 'm combined with 's and k = -2 gives 'kg 'm
            // 's^-2.
            foreach (var i in b.e)
                r = r.Mul(i.Key, i.Value * k);
            return r;
        }

        public UnitSet Pow(double p)
        {
            // Multiplies every exponent by p; p = 0 cancels every name, which yields an empty set.
            return One.Mul(this, p);
        }

        public bool Same(UnitSet b)
        {
            // Equal counts plus an exact match of each key and exponent in this set mean the two
            // maps are identical.
            if (b.e.Count != e.Count)
                return false;
            foreach (var i in e)
            {
                double v;
                if (!b.e.TryGetValue(i.Key, out v) || v != i.Value)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the units (and a numeric factor) back from an MItem's postfix terms.
        /// </summary>
        public static UnitSet Parse(MItem item, out double factor)
        {
            factor = 1;
            // The reference check pairs with BaseEntry.Units, which returns Constants.One when
            // there are no units.
            if (item == null || ReferenceEquals(item, Constants.One))
                return One;
            // Evaluates the postfix terms on a stack of (factor, units) pairs; "'m 's 2 ^ /" gives
            // (1,'m), (1,'s) and (2,One), then ^ gives (1,'s^2), then / gives (1,'m 's^-2).
            var st = new Stack<KeyValuePair<double, UnitSet>>();
            foreach (var t in item.ToTerms())
            {
                if (t.ArgsCount == 0)
                {
                    double v;
                    // A leading apostrophe marks a unit name, and the name keeps the apostrophe as
                    // its key; other operands must parse as invariant-culture numbers, or the term
                    // is reported as not defined.
                    if (t.Text.StartsWith("'"))
                        st.Push(new KeyValuePair<double, UnitSet>(1, Of(t.Text)));
                    else if (double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        st.Push(new KeyValuePair<double, UnitSet>(v, One));
                    else
                        throw new NotDefinedException(t);
                    continue;
                }
                var b = st.Pop();
                if (t.ArgsCount == 1)
                {
                    // Unary minus negates only the factor; any other unary operator passes its
                    // operand through unchanged.
                    st.Push(t.Text == "-" ? new KeyValuePair<double, UnitSet>(-b.Key, b.Value) : b);
                    continue;
                }
                var a = st.Pop();
                if (t.Text == "*")
                    st.Push(new KeyValuePair<double, UnitSet>(a.Key * b.Key, a.Value.Mul(b.Value, 1)));
                else if (t.Text == "/")
                    st.Push(new KeyValuePair<double, UnitSet>(a.Key / b.Key, a.Value.Mul(b.Value, -1)));
                else if (t.Text == "^")
                    st.Push(new KeyValuePair<double, UnitSet>(System.Math.Pow(a.Key, b.Key), a.Value.Pow(b.Key)));
                else
                    throw new GeneralException(Errors.InvalidArgument);
            }
            // The pair left on top of the stack gives the final factor and units.
            var r = st.Pop();
            factor = r.Key;
            return r.Value;
        }
    }

    /// <summary>
    /// Answer formatting options and the real-number formatter.
    /// </summary>
    internal class Format
    {
        public int Places, Threshold;
        public FractionsType Fractions;
        public bool TrailingZeros, Significant, Exact;
        public MidpointRounding Rounding;

        static Term Num(string text)
        {
            return new Term(text, TermType.Number, 0);
        }

        static Term Op(string text, int args)
        {
            return new Term(text, TermType.Operator, args);
        }

        public void Real(List<Term> terms, double v)
        {
            bool neg = v < 0;
            double a = System.Math.Abs(v);
            long p, q;
            // A NaN or an infinity is written as a single operand; for -∞ the sign flag adds a
            // unary minus afterwards, while NaN has no sign.
            if (double.IsNaN(v))
                terms.Add(new Term("NaN", TermType.Operand, 0));
            else if (double.IsInfinity(a))
                terms.Add(new Term("∞", TermType.Operand, 0));
            else if (Exact)
            {
                // Round-trip text such as "1.5E-20" is split at 'E' into mantissa "1.5" and
                // exponent -20 for the scientific form.
                string s = a.ToString("R", CultureInfo.InvariantCulture);
                int e = s.IndexOf('E');
                if (e < 0)
                    terms.Add(Num(s));
                else
                    Scientific(terms, s.Substring(0, e), int.Parse(s.Substring(e + 1), CultureInfo.InvariantCulture));
            }
            else if (Fraction(a, out p, out q))
            {
                // The fraction becomes the postfix "p q /", for example "3 4 /"; the sign is added
                // after it.
                terms.Add(Num(p.ToString()));
                terms.Add(Num(q.ToString()));
                terms.Add(Op("/", 2));
            }
            else
            {
                int e10 = a == 0 ? 0 : (int)System.Math.Floor(System.Math.Log10(a));
                // Scientific notation is used only when Threshold is positive, and zero never uses
                // it.
                if (Threshold > 0 && a != 0 && System.Math.Abs(e10) >= Threshold)
                {
                    // Scientific notation m·10^e: the mantissa is rounded like a plain number.
                    double m = a / System.Math.Pow(10, e10);
                    // The mantissa lies in [1,10), so it is rounded with exponent 0. If it rounds
                    // up to 10, the exponent grows instead: with 3 significant digits 99999 gives
                    // "1 10 5 ^ *".
                    string ms = Round(m, 0);
                    if (ms.StartsWith("10"))
                    {
                        e10++;
                        ms = Round(m / 10, 0);
                    }
                    Scientific(terms, ms, e10);
                }
                else
                {
                    string s = Round(a, e10);
                    terms.Add(Num(s));
                    // Drops the sign when the rounded text is all zeros, so a tiny negative value
                    // shows as "0" rather than "0 -".
                    neg &= s.Trim('0', '.').Length > 0;
                }
            }
            if (neg)
                terms.Add(Op("-", 1));
        }

        public bool ShowsZero(double v)
        {
            // In exact mode, and for zero or NaN, only a true zero counts as zero.
            if (Exact || v == 0 || double.IsNaN(v))
                return v == 0;
            var t = new List<Term>();
            Real(t, System.Math.Abs(v));
            // Formats the magnitude as Real would and counts it as zero only when that gives one
            // term made of zeros and dots; a fraction or scientific form has more terms and so
            // never counts.
            return t.Count == 1 && t[0].Text.Trim('0', '.').Length == 0;
        }

        void Scientific(List<Term> terms, string mantissa, int e)
        {
            // Writes the postfix "m 10 |e| [-] ^ *", so the exponent's sign is a unary minus on
            // its magnitude.
            terms.Add(Num(mantissa));
            terms.Add(Num("10"));
            terms.Add(Num(System.Math.Abs(e).ToString()));
            if (e < 0)
                terms.Add(Op("-", 1));
            terms.Add(Op("^", 2));
            terms.Add(Op("*", 2));
        }

        /// <summary>
        /// Rounds a non-negative value to the decimal places, or to the significant digits given
        /// the value's decimal exponent e10, and writes it with "." as decimal symbol.
        /// </summary>
        string Round(double a, int e10)
        {
            // With significant digits the scale counts places after the point: 4 digits of 123.456
            // (e10 = 2) gives scale 1 and 123.5; 3 digits of 123456 gives scale -3.
            int scale = Significant ? System.Math.Max(1, Places) - 1 - e10 : Places;
            string s;
            // Values at or above 7e27 skip decimal, whose range ends near 7.9e28, and are written
            // as whole numbers.
            if (a < 7e27)
            {
                decimal d = (decimal)a;
                if (scale >= 0)
                    d = System.Math.Round(d, System.Math.Min(scale, 28), Rounding);
                else
                {
                    // A negative scale rounds to a power of ten: 123456 divided by 1000 rounds to
                    // 123, giving 123000.
                    decimal k = (decimal)System.Math.Pow(10, -scale);
                    d = System.Math.Round(d / k, 0, Rounding) * k;
                }
                // Decimal rounding allows at most 28 places, so the scale is clamped to 0..28 both
                // here and in the rounding above.
                s = d.ToString("F" + System.Math.Max(0, System.Math.Min(scale, 28)), CultureInfo.InvariantCulture);
            }
            else
                s = a.ToString("F0", CultureInfo.InvariantCulture);
            if (!TrailingZeros && s.IndexOf('.') >= 0)
                s = s.TrimEnd('0').TrimEnd('.');
            return s;
        }

        /// <summary>
        /// A fraction p/q equal to the value (to 1e-12) when the format asks for one: always
        /// (Simple, q up to 1e5) or when it is simple (Off, q up to 1000). Integers are not
        /// fractions.
        /// </summary>
        bool Fraction(double a, out long p, out long q)
        {
            p = 0;
            q = 1;
            long max = Fractions == FractionsType.Simple ? 100000 : Fractions == FractionsType.Off ? 1000 : 0;
            // Zero and whole numbers are never written as fractions, and neither is anything above
            // 1e12.
            if (max == 0 || a == System.Math.Floor(a) || a > 1e12)
                return false;
            // Walks the continued-fraction convergents p1/q1 of the value: 0.75 gives 0/1, then
            // 1/1, then 3/4, which matches.
            long p0 = 1, q0 = 0, p1 = (long)System.Math.Floor(a), q1 = 1;
            double x = a - p1;
            while (q1 <= max)
            {
                if (System.Math.Abs((double)p1 / q1 - a) <= 1e-12 * a)
                {
                    p = p1;
                    q = q1;
                    // A match with q1 = 1 is an integer and so is reported as no fraction.
                    return q1 > 1;
                }
                if (x < 1e-15)
                    break;
                x = 1 / x;
                long k = (long)System.Math.Floor(x);
                x -= k;
                long p2 = k * p1 + p0, q2 = k * q1 + q0;
                p0 = p1; q0 = q1; p1 = p2; q1 = q2;
            }
            return false;
        }
    }
}
