using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace TalviMex.Manager
{
    /// <summary>
    /// The built-in units: the SI base units, the coherent derived units (one per dimension), a
    /// few scaled units, decimal prefixes on any of them, and °C/°F as non-linear units. Unit
    /// names are operand texts with the hidden "'" prefix.
    /// </summary>
    public static class UnitsManager
    {
        internal static readonly string[] BaseNames = { "'m", "'kg", "'s", "'A", "'K", "'mol", "'cd" };
        static readonly Dictionary<string, UnitInfo> units = new Dictionary<string, UnitInfo>();
        static readonly Dictionary<string, UnitInfo> nonLinear = new Dictionary<string, UnitInfo>();
        static readonly Dictionary<string, DimensionInfo> dimensions = new Dictionary<string, DimensionInfo>();
        static readonly Dictionary<string, double> prefixes = new Dictionary<string, double>
        {
            { "G", 1e9 }, { "M", 1e6 }, { "k", 1e3 }, { "h", 1e2 }, { "d", 1e-1 }, { "c", 1e-2 }, { "m", 1e-3 },
            { "μ", 1e-6 }, { "µ", 1e-6 }, { "n", 1e-9 }, { "p", 1e-12 }
        };

        static UnitsManager()
        {
            // Dimension name, coherent unit, exponents of m kg s A K mol cd.
            D("length", "'m", 1);
            D("mass", "'kg", 0, 1);
            D("time", "'s", 0, 0, 1);
            D("current", "'A", 0, 0, 0, 1);
            D("temperature", "'K", 0, 0, 0, 0, 1);
            D("amount", "'mol", 0, 0, 0, 0, 0, 1);
            D("luminous intensity", "'cd", 0, 0, 0, 0, 0, 0, 1);
            D("force", "'N", 1, 1, -2);
            D("energy", "'J", 2, 1, -2);
            D("power", "'W", 2, 1, -3);
            D("pressure", "'Pa", -1, 1, -2);
            D("charge", "'C", 0, 0, 1, 1);
            D("voltage", "'V", 2, 1, -3, -1);
            D("resistance", "'Ω", 2, 1, -3, -2);
            D("capacitance", "'F", -2, -1, 4, 2);
            D("frequency", "'Hz", 0, 0, -1);
            D("magnetic flux density", "'T", 0, 1, -2, -1);
            D("magnetic flux", "'Wb", 2, 1, -2, -1);
            D("inductance", "'H", 2, 1, -2, -2);
            D("conductance", "'S", -2, -1, 3, 2);
            // Scaled units (factor to the coherent unit).
            U("'g", 1e-3, 0, 1);
            U("'t", 1e3, 0, 1);
            U("'min", 60, 0, 0, 1);
            U("'h", 3600, 0, 0, 1);
            U("'L", 1e-3, 3);
            U("'bar", 1e5, -1, 1, -2);
            // Non-linear: K = (value + offset) * factor. BackwardRelation turns kelvins on the
            // stack into the unit's own scale.
            var c = U("'°C", 1, 0, 0, 0, 0, 1);
            c.Offset = 273.15;
            c.BackwardRelation = Tail("'K", "/", "273.15", "-");
            var f = U("'°F", 5.0 / 9.0, 0, 0, 0, 0, 1);
            f.Offset = 459.67;
            f.BackwardRelation = Tail("'K", "/", "1.8", "*", "459.67", "-");
            nonLinear.Add(c.Text, c);
            nonLinear.Add(f.Text, f);
        }

        static void D(string name, string text, params int[] exps)
        {
            dimensions.Add(name, new DimensionInfo(U(text, 1, exps)));
        }

        static UnitInfo U(string text, double factor, params int[] exps)
        {
            var dims = new int[BaseNames.Length];
            exps.CopyTo(dims, 0);
            var u = new UnitInfo(text, factor, dims);
            units.Add(text, u);
            return u;
        }

        static Term[] Tail(params string[] texts)
        {
            var t = new Term[texts.Length];
            for (int i = 0; i < t.Length; i++)
                t[i] = char.IsDigit(texts[i][0]) || texts[i][0] == '\'' ? new Term(texts[i], TermType.Operand, 0) : new Term(texts[i], TermType.Operator, 2);
            return t;
        }

        public static string DefaultUnitsSystemName { get { return "SI"; } }
        public static Dictionary<string, UnitInfo> BuiltInUnitsNonLinear { get { return nonLinear; } }
        public static Dictionary<string, DimensionInfo> BuiltInDimensions { get { return dimensions; } }

        /// <summary>
        /// The unit named by an operand text ("'kN" is "k" + "'N"), or null.
        /// </summary>
        internal static UnitInfo Find(string text)
        {
            UnitInfo u;
            if (units.TryGetValue(text, out u))
                return u;
            double p;
            if (text.Length > 2 && prefixes.TryGetValue(text.Substring(1, 1), out p) &&
                units.TryGetValue("'" + text.Substring(2), out u) && u.Offset == null && u.Text != "'kg")
                return new UnitInfo(text, u.Factor * p, u.Dims);
            return null;
        }

        /// <summary>
        /// Appends the postfix product factor * name1^e1 * ... / (...) of the names with positive
        /// and negative exponents. Nothing is appended for factor 1 with no names. With lead set,
        /// the terms already hold a leading factor (a value) that the names multiply.
        /// </summary>
        internal static void AppendProduct(List<Term> terms, double factor, IEnumerable<KeyValuePair<string, double>> exps, bool lead = false)
        {
            int n = lead ? 1 : 0, m = 0, start = 0;
            if (!lead && factor != 1)
            {
                terms.Add(new Term(Number(factor), TermType.Number, 0));
                n++;
            }
            foreach (bool den in new[] { false, true })
            {
                start = terms.Count;
                foreach (var e in exps)
                {
                    if ((e.Value < 0) != den || e.Value == 0)
                        continue;
                    terms.Add(new Term(e.Key, TermType.Operand, 0));
                    double a = System.Math.Abs(e.Value);
                    if (a != 1)
                    {
                        terms.Add(new Term(Number(a), TermType.Number, 0));
                        terms.Add(new Term("^", TermType.Operator, 2));
                    }
                    if ((den ? m++ : n++) > 0)
                        terms.Add(new Term("*", TermType.Operator, 2));
                }
            }
            if (m > 0)
            {
                if (n == 0)
                    terms.Insert(start, new Term("1", TermType.Number, 0));
                terms.Add(new Term("/", TermType.Operator, 2));
            }
        }

        /// <summary>
        /// A plain decimal number text (no exponent), as the editor writes numbers.
        /// </summary>
        internal static string Number(double value)
        {
            if (value == System.Math.Floor(value) && System.Math.Abs(value) < 1e15)
                return value.ToString("0", CultureInfo.InvariantCulture);
            return ((decimal)value).ToString(CultureInfo.InvariantCulture);
        }
    }

    public class UnitInfo
    {
        internal UnitInfo(string text, double factor, int[] dims)
        {
            this.Text = text;
            this.Factor = factor;
            this.Dims = dims;
        }

        public string Text { get; private set; }
        public Term[] BackwardRelation { get; internal set; }
        public object Offset { get; internal set; }
        internal double Factor { get; private set; }
        internal int[] Dims { get; private set; }

        /// <summary>
        /// The unit in base units, factor included, as postfix terms.
        /// </summary>
        internal List<Term> Relation()
        {
            var terms = new List<Term>();
            var exps = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < Dims.Length; i++)
                exps.Add(new KeyValuePair<string, double>(UnitsManager.BaseNames[i], Dims[i]));
            UnitsManager.AppendProduct(terms, Factor, exps);
            if (terms.Count == 0)
                terms.Add(new Term("1", TermType.Number, 0));
            return terms;
        }

        public Entry GetRelationByUnitSystem(string unitsSystem)
        {
            return Entry.Create(Relation().ToArray());
        }
    }

    public class DimensionInfo
    {
        readonly UnitInfo unit;

        internal DimensionInfo(UnitInfo unit)
        {
            this.unit = unit;
        }

        /// <summary>
        /// SI is the only built-in system, so its coherent unit is the best one for any system.
        /// </summary>
        public UnitInfo FindBestUnitBySystem(string unitsSystem)
        {
            return unit;
        }
    }
}
