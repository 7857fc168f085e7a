using System.Linq;
using TalviMex.Manager;
using TalviMex.Math;
using Xunit;
using static TalviMex.Control.Tests.Helpers;

namespace TalviMex.Control.Tests
{
    public class SymbolicTests
    {
        // A store with the definitions made as MathRegion.Definitions makes them.
        static Store Store(params string[] definitions)
        {
            var store = new Store(new SessionProfile());
            foreach (string d in definitions)
                Decision.Preprocessing(Entry.CreateMeta(T(d)), store);
            return store;
        }

        // The answer of a math region "input==" evaluated with the store (MathRegion.CalculationMath).
        static string Sym(Store store, string postfix)
        {
            var region = new MathRegion(new SessionProfile()) { Terms = T(postfix + " # # @,2,o =,2,o"), Optimization = OptimizationType.Symbolic };
            region.OnEvaluation(store);
            return TermsConverter.ToString(region.Answer.Terms);
        }

        [Fact]
        public void DefinitionsAreSubstitutedNumbersFoldedLikeTermsCollected()
        {
            var store = Store("x 3 :,2,o", "t u f,2,f t u *,2,o :,2,o");
            Assert.Equal("12", Sym(store, "x 2 ^,2,o x +,2,o"));
            // An undefined name stays a name; exact fractions stay fractions.
            Assert.Equal("y+6", Sym(store, "y 2 x *,2,o +,2,o"));
            Assert.Equal("5/6", Sym(store, "1 3 /,2,o 0.5 +,2,o"));
            Assert.Equal("a-2*b", Sym(store, "a b +,2,o b 3 *,2,o -,2,o"));
            Assert.Equal("0", Sym(store, "a a -,2,o"));
            // A user function is applied to its arguments.
            Assert.Equal("6*a", Sym(store, "a 2 f,2,f x *,2,o"));
            Assert.Equal("q", Sym(store, "q"));
        }

        [Fact]
        public void ExpandDistributesProductsAndPowers()
        {
            // The EXPAND action hands the selection over as it is.
            var store = Store();
            Assert.Equal("a*b+a*c", TermsConverter.ToString(Decision.SymbolicCalculation(Entry.Create(T("a b c +,2,o (,1,b *,2,o")), store).ToTerms()));
            Assert.Equal("a^2+2*a*b+b^2", Sym(store, "a b +,2,o 2 ^,2,o expand,1,f"));
            Assert.Equal("x^2-1", Sym(store, "x 1 +,2,o x 1 -,2,o *,2,o"));
        }

        [Fact]
        public void DiffUsesTheStandardRules()
        {
            var store = Store();
            Assert.Equal("3*x^2", Sym(store, "x 3 ^,2,o x diff,2,f"));
            Assert.Equal("6*x", Sym(store, "x 3 ^,2,o x 2 diff,3,f"));
            Assert.Equal("2*cos(2*x)", Sym(store, "2 x *,2,o sin,1,f x diff,2,f"));
            Assert.Equal("-1/x^2", Sym(store, "1 x /,2,o x diff,2,f"));
            Assert.Equal("2*x/(x^2+1)", Sym(store, "x 2 ^,2,o 1 +,2,o ln,1,f x diff,2,f"));
            Assert.Equal("0", Sym(store, "y x diff,2,f"));
            // x is free while differentiating and takes its value afterwards.
            Assert.Equal("27", Sym(Store("x 3 :,2,o"), "x 3 ^,2,o x diff,2,f"));
        }

        [Fact]
        public void LeftoverUnitsAvoidTheRequestedOnes()
        {
            // MathRegion's units display: SimplifyEx gives the names of the requested units, and
            // the leftover (units / relation, in MItem algebra) gets a unit without them: 6 N in
            // seconds is 6 W/m (not N/s) times s.
            var store = Store();
            foreach (var q in new[] { "6*'N=6*'W/'m@'s|6 'N *,2,o # 's", "6*'J=6*'W@'s|6 'J *,2,o # 's" })
            {
                var region = new MathRegion(new SessionProfile()) { Terms = T(q.Split('|')[1] + " @,2,o =,2,o") };
                region.OnEvaluation(store);
                Assert.Equal(q.Split('|')[0], TermsConverter.ToString(region.Terms));
            }
        }
    }
}
