using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math.Numeric;

namespace TalviMex.Math
{
    /// <summary>
    /// The definitions made so far in a run, and the settings of the region being evaluated.
    /// Built on the evaluation thread; a finished store is only read (and used for further
    /// calculations) afterwards.
    /// </summary>
    public class Store : ActionContext
    {
        readonly List<Definition> definitions = new List<Definition>();

        public Store(SessionProfile sessionProfile) : base(sessionProfile)
        {
            this.Scope = new StoreScope();
            this.FractionsTypeNumeric = FractionsType.Default;
        }

        public string Action { get; set; }
        public bool ActionAborted { get; set; }
        public FractionsType FractionsTypeNumeric { get; set; }
        public bool IgnoreUnits { get; set; }
        public OptimizationType Optimization { get; set; }
        public StoreScope Scope { get; private set; }

        /// <summary>
        /// Every definition in the order made (replayed ones included); a later one hides earlier
        /// ones of the same name and argument count.
        /// </summary>
        public List<Definition> Shared { get { return definitions; } }

        internal Definition Find(string name, int argsCount)
        {
            for (int i = definitions.Count - 1; i >= 0; i--)
                if (definitions[i].Name.Text == name && definitions[i].Name.ArgsCount == argsCount)
                    return definitions[i];
            return null;
        }

        /// <summary>
        /// Defined by the user or built in: constants, units and functions (by name and argument
        /// count).
        /// </summary>
        public bool IsDefined(Term term)
        {
            if (Contains(term))
                return true;
            string s = term.Text;
            if (term.Type != TermType.Function)
                return s == "π" || s == "e" || s == "i" || s == "∞" || s.StartsWith("'") && UnitsManager.Find(s) != null;
            int[] counts;
            PluginInfo plugin;
            TermInfo info;
            return Calc.BuiltIn.TryGetValue(s, out counts) && (counts[0] < 0 || term.ArgsCount < 0 || Array.IndexOf(counts, term.ArgsCount) >= 0) ||
                   Decision.dataFast.Contains(null, term, out plugin, out info, true) ||
                   Decision.dataLegacy.Contains(null, term, out plugin, out info, true);
        }

        public bool IsDefined(Term term, bool a, bool b, bool c)
        {
            return IsDefined(term);
        }

        /// <summary>
        /// Defined by the user (a definition in this store).
        /// </summary>
        public bool Contains(Term term)
        {
            return Find(term.Text, term.Type == TermType.Function ? term.ArgsCount : 0) != null;
        }

        HashSet<string> Visible()
        {
            var r = new HashSet<string>();
            for (int i = definitions.Count - 1; i >= 0; i--)
                r.Add(definitions[i].Name.Text + "(" + definitions[i].Name.ArgsCount);
            return r;
        }

        /// <summary>
        /// True when the visible names differ from those of the previous store (or there is none).
        /// </summary>
        public bool IsGraphChanged(Store previous)
        {
            if (previous == null)
                return true;
            return !this.Visible().SetEquals(previous.Visible());
        }
    }

    public class StoreScope
    {
        public StoreScope()
        {
            this.OutputUnitsSystem = UnitsManager.DefaultUnitsSystemName;
        }

        public string OutputUnitsSystem { get; set; }
    }

    /// <summary>
    /// One definition: a variable (no Variables), a function (its parameters) or a vector set
    /// element by element. Self-contained, so it can be replayed into another store.
    /// </summary>
    public class Definition
    {
        internal Definition(Term name, Term[][] variables, Entry result, TNumber value)
        {
            this.Name = name;
            this.Variables = variables;
            this.Result = result;
            this.Value = value;
        }

        public Term Name { get; private set; }
        public Term[][] Variables { get; private set; }
        public Entry Result { get; private set; }

        /// <summary>
        /// The numeric value, or null when Result is kept as an expression.
        /// </summary>
        internal TNumber Value { get; private set; }
    }

    public static class Decision
    {
        static readonly string[] binders = { "sum", "product", "int", "diff", "solve" };

        /// <summary>
        /// Preprocessing followed by numeric evaluation. "x:expr" defines x and gives its value.
        /// </summary>
        public static TNumber NumericCalculation(Entry entry, Store store)
        {
            var e = Check(entry);
            if (IsDefinition(e))
            {
                if (e.Items[0].Type == TermType.Function && e.Items[0].Text != Functions.El)
                    throw new GeneralException(Errors.InvalidDefinition);
                return Define(e, store, true).Value.Copy();
            }
            return new Calc(store).Eval(Expand(e)).Copy();
        }

        public static MItem SymbolicCalculation(Entry entry, Store store) { return Symbolic.Algebra.Calculate(Check(entry), store); }

        /// <summary>
        /// A ":" root registers its definition and comes back as it is. Otherwise the names
        /// defined in the store are substituted and units are written in base units. Brackets
        /// are dropped; "#" and "$" give an incomplete-expression error.
        /// </summary>
        public static Entry Preprocessing(Entry entry, Store store)
        {
            var e = Check(entry);
            if (IsDefinition(e))
            {
                Define(e, store, false);
                return e;
            }
            return Expand(Substitute(e, store, Binders(e, new HashSet<string>())));
        }

        public static FunctionsData dataFast = new FunctionsData();
        public static FunctionsData dataLegacy = new FunctionsData();

        static int Count(Entry e)
        {
            return e.Items == null ? 0 : e.Items.Length;
        }

        static bool IsLeaf(Entry e)
        {
            return Count(e) == 0 && e.Type != TermType.Function;
        }

        static bool IsName(Entry e)
        {
            return IsLeaf(e) && e.Text.Length > 0 && !char.IsDigit(e.Text[0]) && "#\"'.".IndexOf(e.Text[0]) < 0;
        }

        static bool IsDefinition(Entry e)
        {
            return e.Type == TermType.Operator && e.Text == ":" && Count(e) == 2;
        }

        static Entry Node(Entry e, Func<Entry, Entry> f)
        {
            if (Count(e) == 0)
                return e;
            var items = new Entry[e.Items.Length];
            for (int i = 0; i < items.Length; i++)
                items[i] = f(e.Items[i]);
            return new Entry(e.Text, e.Type, items) { Tag = e.Tag };
        }

        static Entry Check(Entry e)
        {
            if (e.Type == TermType.Bracket && Count(e) == 1)
                return Check(e.Items[0]);
            if (e.Text == "#" && IsLeaf(e) || e.Text == "$" && e.Type == TermType.Operator)
                throw new GeneralException(Errors.IncompleteExpression);
            return Node(e, Check);
        }

        /// <summary>
        /// Names bound inside the expression (the variable of sum, product, int, diff, solve and
        /// for, and names assigned inside it): they are never substituted.
        /// </summary>
        static HashSet<string> Binders(Entry e, HashSet<string> set)
        {
            int n = Count(e);
            if (e.Type == TermType.Function && n >= 2 && Array.IndexOf(binders, e.Text) >= 0)
                set.Add(e.Items[1].Text);
            if (e.Type == TermType.Function && n == 3 && e.Text == "for")
                set.Add(e.Items[0].Text);
            if (IsDefinition(e))
                set.Add(IsLeaf(e.Items[0]) || Count(e.Items[0]) == 0 ? e.Items[0].Text : e.Items[0].Items[0].Text);
            for (int i = 0; i < n; i++)
                Binders(e.Items[i], set);
            return set;
        }

        static Entry Substitute(Entry e, Store store, HashSet<string> bound)
        {
            if (IsName(e) && !bound.Contains(e.Text))
            {
                var d = store.Find(e.Text, 0);
                // A definition kept as an expression gets the names defined since then, its own
                // name excepted.
                if (d != null)
                    return d.Value != null ? Entry.Create(d.Value.obj.ExactTerms()) : Substitute(d.Result, store, new HashSet<string>(bound) { e.Text });
            }
            return Node(e, x => Substitute(x, store, bound));
        }

        /// <summary>
        /// Writes units in base units ("'kN" is 1000·kg·m/s²). A value times °C or °F becomes
        /// kelvins: (value + offset)·factor·K.
        /// </summary>
        static Entry Expand(Entry e)
        {
            if (IsLeaf(e) && e.Text.StartsWith("'"))
            {
                var u = UnitsManager.Find(e.Text);
                if (u == null)
                    return e;
                var r = Entry.Create(u.Relation().ToArray());
                if (Count(r) == 0)
                    r.Tag = e.Tag;
                return r;
            }
            if (e.Type == TermType.Operator && e.Text == "*" && Count(e) == 2)
            {
                for (int i = 0; i < 2; i++)
                {
                    UnitInfo u;
                    if (IsLeaf(e.Items[i]) && UnitsManager.BuiltInUnitsNonLinear.TryGetValue(e.Items[i].Text, out u))
                    {
                        var sum = new Entry("+", TermType.Operator, Expand(e.Items[1 - i]), new Entry(UnitsManager.Number((double)u.Offset), TermType.Number));
                        return new Entry("*", TermType.Operator, sum, Expand(e.Items[i])) { Tag = e.Tag };
                    }
                }
            }
            return Node(e, Expand);
        }

        /// <summary>
        /// Registers "lhs : rhs". A name gets the value of rhs (numeric optimization; with
        /// undefined names and not strict, rhs is kept), the symbolic result or rhs itself
        /// (symbolic, simple). "f(x;y)" gets rhs with its parameters free, "el(v;i)" a new v.
        /// </summary>
        static Definition Define(Entry e, Store store, bool strict)
        {
            Entry lhs = e.Items[0], rhs = e.Items[1];
            Definition def;
            var bound = Binders(rhs, new HashSet<string>());
            if (IsName(lhs))
            {
                var opt = strict ? OptimizationType.Numeric : store.Optimization;
                TNumber value = null;
                Entry result = Expand(Substitute(rhs, store, bound));
                if (opt == OptimizationType.Numeric)
                {
                    try
                    {
                        value = new Calc(store).Eval(Expand(rhs));
                        result = Entry.Create(value.obj.ToTerms());
                    }
                    catch (NotDefinedException)
                    {
                        if (strict)
                            throw;
                    }
                }
                else if (opt == OptimizationType.Symbolic)
                    result = Entry.Create(SymbolicCalculation(rhs, store).ToTerms());
                def = new Definition(new Term(lhs.Text, TermType.Operand, 0), new Term[0][], result, value);
            }
            else if (lhs.Type == TermType.Function && lhs.Text == Functions.El && Count(lhs) > 1 && IsName(lhs.Items[0]))
            {
                var calc = new Calc(store);
                TNumber cur;
                calc.TryLookup(lhs.Items[0].Text, out cur);
                var value = Calc.SetElement(cur, calc.Indices(lhs), calc.Eval(Expand(rhs)));
                def = new Definition(new Term(lhs.Items[0].Text, TermType.Operand, 0), new Term[0][], Entry.Create(value.obj.ToTerms()), value);
            }
            else if (lhs.Type == TermType.Function)
            {
                var vars = new Term[Count(lhs)][];
                for (int i = 0; i < vars.Length; i++)
                {
                    if (!IsName(lhs.Items[i]))
                        throw new GeneralException(Errors.InvalidDefinition);
                    vars[i] = new[] { new Term(lhs.Items[i].Text, TermType.Operand, 0) };
                    bound.Add(lhs.Items[i].Text);
                }
                def = new Definition(new Term(lhs.Text, TermType.Function, vars.Length), vars, Expand(Substitute(rhs, store, bound)), null);
            }
            else
                throw new GeneralException(Errors.InvalidDefinition);
            store.Shared.Add(def);
            return def;
        }
    }

    /// <summary>
    /// A registry of plug-in functions; empty unless a plug-in adds its functions.
    /// </summary>
    public class FunctionsData
    {
        readonly List<KeyValuePair<PluginInfo, TermInfo>> items = new List<KeyValuePair<PluginInfo, TermInfo>>();

        public void Add(PluginInfo plugin, TermInfo info)
        {
            items.Add(new KeyValuePair<PluginInfo, TermInfo>(plugin, info));
        }

        /// <summary>
        /// Finds a function by name and argument count (-1: any count).
        /// </summary>
        public bool Contains(SessionProfile sessionProfile, Term function, out PluginInfo plugin, out TermInfo info, bool standard)
        {
            foreach (var i in items)
            {
                var args = i.Value.DefaultArguments;
                if (i.Value.Text == function.Text && (function.ArgsCount == -1 || args == null || args.Length == function.ArgsCount))
                {
                    plugin = i.Key;
                    info = i.Value;
                    return true;
                }
            }
            plugin = null;
            info = null;
            return false;
        }
    }

    public interface IPluginHandleEvaluation { }
}
