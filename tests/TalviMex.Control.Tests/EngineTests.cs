/*
 * Checks the calculation engine directly through Decision.NumericCalculation and
 * Decision.Preprocessing with a Store, and also through MathRegion.OnEvaluation, the way the
 * control calls it. Inputs are postfix term strings. Answers are compared as term text after
 * ToTerms formats them with the chosen places, threshold and fractions. Definitions registered by
 * Preprocessing stay in the store and feed later calculations, so each test builds its own store
 * and the order of calls inside a test matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using Xunit;
using static TalviMex.Control.Tests.Helpers;

namespace TalviMex.Control.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// A fresh store per call keeps names defined in one test out of every other test.
        /// </summary>
        static Store NewStore() => new Store(new SessionProfile());

        // As MathRegion.CalculationMath: the answer of Decision.NumericCalculation(Entry.CreateMeta(input)).
        static TNumber Num(Store store, string postfix) => Decision.NumericCalculation(Entry.CreateMeta(T(postfix)), store);

        /// <summary>
        /// Evaluates the input in the given store, then formats it. The defaults are four places,
        /// decimals, no trailing zeros and no significant-figure rounding.
        /// </summary>
        static string Show(Store store, string postfix, int places = 4, int threshold = 0, FractionsType fractions = FractionsType.Decimals, bool zeros = false, bool significant = false)
            => Show(Num(store, postfix), places, threshold, fractions, zeros, significant);

        /// <summary>
        /// Midpoints round away from zero. For example, 1.2345 at three places becomes 1.235 in
        /// AnswersAreFormatted.
        /// </summary>
        static string Show(TNumber n, int places = 4, int threshold = 0, FractionsType fractions = FractionsType.Decimals, bool zeros = false, bool significant = false)
            => Texts(n.obj.ToTerms(places, threshold, fractions, zeros, significant, MidpointRounding.AwayFromZero));

        // The way the control joins the engine: MathRegion.OnEvaluation, one store for the sheet.
        static string Region(Store store, string postfix)
        {
            // The region gets its own profile, so only the store passed to OnEvaluation carries
            // definitions from one region to the next.
            var region = new MathRegion(new SessionProfile()) { Terms = T(postfix) };
            // OnEvaluation writes the answer back into region.Terms. The returned text therefore
            // holds the input followed by the answer, as in "x 3 + 5 # @ =".
            region.OnEvaluation(store);
            return Texts(region.Terms);
        }

        [Fact]
        public void MathRegionsAnswerThroughTheEngine()
        {
            var store = NewStore();
            Region(store, "x 2 :,2,o");
            // The 5 between the input and the trailing "# @ =" shows that x = 2 from the previous
            // region was used.
            Assert.Equal("x 3 + 5 # @ =", Region(store, "x 3 +,2,o # # @,2,o =,2,o"));
            // Leftover base units get the built-in unit that they reduce to.
            Assert.Equal("2 'kN * 2000 'N * # @ =", Region(store, "2 'kN *,2,o # # @,2,o =,2,o"));
            // kg·m/s² reduces to N, so 3 kg times 2 m over s² answers 6 N.
            Assert.Equal("3 'kg * 2 'm * * 's 2 ^ / 6 'N * # @ =", Region(store, "3 'kg *,2,o 2 'm *,2,o *,2,o 's 2 ^,2,o /,2,o # # @,2,o =,2,o"));
            // A requested unit divides the answer; °C goes through its backward relation.
            Assert.Equal("1 'km * 200 'm * + 1200 'm @ =", Region(store, "1 'km *,2,o 200 'm *,2,o +,2,o # 'm @,2,o =,2,o"));
            // 300 K expressed in °C is 300 − 273.15 = 26.85.
            Assert.Equal("300 'K * 26.85 '°C @ =", Region(store, "300 'K *,2,o # '°C @,2,o =,2,o"));
            // "y=" on an unfocused region: the error is shown and passed on.
            Assert.Throws<NotDefinedException>(() => Region(store, "y # # @,2,o =,2,o"));
        }

        [Fact]
        public void DefinitionsAreUsedAndReplayed()
        {
            var store = NewStore();
            // A definition region: MathRegion.Definitions calls Preprocessing, which registers x.
            Decision.Preprocessing(Entry.CreateMeta(T("x 2 :,2,o")), store);
            // x was registered as 2, so x + 3 gives 5.
            Assert.Equal("5", Show(store, "x 3 +,2,o"));
            // "y:x*4=" defines y and answers its value.
            Assert.Equal("8", Show(store, "y x 4 *,2,o :,2,o"));
            // Defines a one-argument function f(x) = x² + y. With y = 8, the next line gives f(3)
            // = 9 + 8 = 17.
            Decision.Preprocessing(Entry.CreateMeta(T("x f,1,f x 2 ^,2,o y +,2,o :,2,o")), store);
            Assert.Equal("17", Show(store, "3 f,1,f"));
            // Functions are kept by name and argument count, so f with two arguments is a
            // separate, unknown entry.
            Assert.True(store.Contains(new Term("f", TermType.Function, 1)));
            Assert.False(store.Contains(new Term("f", TermType.Function, 2)));
            // A built-in such as sin counts as defined but is not one of the store's own entries.
            Assert.True(store.IsDefined(new Term("sin", TermType.Function, 1)) && !store.Contains(new Term("sin", TermType.Function, 1)));

            // The definitions replay into a new store; redefining x there changes the graph only by value.
            var next = NewStore();
            // Copying the Shared definitions makes a graph equal to the old store's, while a
            // comparison with null counts as changed.
            next.Shared.AddRange(store.Shared);
            Assert.False(next.IsGraphChanged(store));
            Assert.True(next.IsGraphChanged(null));
            // y is replayed with its stored value 8 without any new definition of x.
            Assert.Equal("8", Show(next, "y"));
            Decision.Preprocessing(Entry.CreateMeta(T("x 5 :,2,o")), next);
            // f(4) = 16 + y, where y still holds 8 from x = 2, plus the new x = 5, gives 29.
            Assert.Equal("29", Show(next, "4 f,1,f x +,2,o"));
            // After the redefinition, x is the last entry in Shared.
            Assert.Equal("x", next.Shared.Last().Name.Text);

            // Simple optimization keeps the right side, with the known names substituted.
            next.Optimization = OptimizationType.Simple;
            // x becomes its value 5, while the unknown a stays a name in z's stored expression.
            Decision.Preprocessing(Entry.CreateMeta(T("z x a *,2,o :,2,o")), next);
            Assert.Equal("5 a *", Texts(next.Shared.Last().Result.ToTermsList()));
            Decision.Preprocessing(Entry.CreateMeta(T("a 2 :,2,o")), next);
            // Once a is 2, z evaluates to 5 · 2 = 10.
            Assert.Equal("10", Show(next, "z"));
            // Preprocessing z alone returns its expression with a replaced by 2, not the
            // multiplied number.
            Assert.Equal("5 2 *", Texts(Decision.Preprocessing(Entry.CreateMeta(T("z")), next).ToTermsList()));
        }

        [Fact]
        public void ErrorsCarryTheirTermOrId()
        {
            var store = NewStore();
            Term[] input = T("x 3 +,2,o");
            var ex = Assert.Throws<NotDefinedException>(() => Decision.NumericCalculation(Entry.CreateMeta(input), store));
            // The exception holds the very Term object from the input, so the caller can point at
            // the failing term.
            Assert.Same(input[0], ex.Element);
            // A failed lookup leaves x unregistered.
            Assert.False(store.IsDefined(input[0]));
            ex = Assert.Throws<NotDefinedException>(() => Num(store, "2 g,1,f"));
            // An unknown function is reported by its name.
            Assert.Equal("g", ex.Element.Text);

            // An input whose first term is '#' fails as an incomplete expression.
            Assert.Equal(Errors.IncompleteExpression, Assert.Throws<GeneralException>(() => Num(store, "# 3 +,2,o")).Error);
            // Preprocessing reports the same error for this '$' input.
            Assert.Equal(Errors.IncompleteExpression, Assert.Throws<GeneralException>(() => Decision.Preprocessing(Entry.Create(T("2 3 $,2,o")), store)).Error);
            // Adding metres to seconds is a unit mismatch.
            Assert.Equal(Errors.UnitsMismatch, Assert.Throws<GeneralException>(() => Num(store, "1 'm *,2,o 1 's *,2,o +,2,o")).Error);
            // GetErrorText turns the error id into its message, and here it is given null as its
            // first argument.
            Assert.Equal("The units do not match", GeneralException.GetErrorText(null, Errors.UnitsMismatch));
        }

        [Fact]
        public void UnitsAreConverted()
        {
            var store = NewStore();
            // 1 km + 200 m comes out in metres.
            Assert.Equal("1200 'm *", Show(store, "1 'km *,2,o 200 'm *,2,o +,2,o"));
            // With no unit requested, 2 kN is shown in base units as 2000 kg·m/s².
            Assert.Equal("2000 'kg * 'm * 's 2 ^ /", Show(store, "2 'kN *,2,o"));
            // °C into K; back into °C, requested and best units go through MathRegion (MathRegionsAnswerThroughTheEngine).
            Assert.Equal("293.15", Show(store, "20 '°C *,2,o 'K /,2,o"));
        }

        [Fact]
        public void MatricesMultiplyInvertAndDet()
        {
            var store = NewStore();
            // A is the 2×2 matrix [[1,2],[3,4]]: mat takes the entries row by row, then the row
            // and column counts. Check: A·A = [[1+6, 2+8], [3+12, 6+16]] = [[7,10],[15,22]].
            Decision.Preprocessing(Entry.CreateMeta(T("A 1 2 3 4 2 2 mat,6,f :,2,o")), store);
            Assert.Equal("7 10 15 22 2 2 mat", Show(store, "A A *,2,o"));
            // det = 1·4 − 2·3 = −2, so the inverse is [[−2,1],[1.5,−0.5]]. A negative number
            // prints as the number followed by "-".
            Assert.Equal("2 - 1 1.5 0.5 - 2 2 mat", Show(store, "A invert,1,f"));
            Assert.Equal("2 -", Show(store, "A det,1,f"));
            // el at row 2, column 1 gives 3.
            Assert.Equal("3", Show(store, "A 2 1 el,3,f"));
            // [[1,2],[2,4]] has determinant 0, so inverting it fails.
            Assert.Equal(Errors.SingularMatrix, Assert.Throws<GeneralException>(() => Num(store, "1 2 2 4 2 2 mat,6,f invert,1,f")).Error);
        }

        [Fact]
        public void SolveSumAndFunctions()
        {
            var store = NewStore();
            // x² − 4 = 0 solves to the column of roots −2 and 2.
            Assert.Equal("2 - 2 2 1 mat", Show(store, "x 2 ^,2,o 4 -,2,o x solve,2,f"));
            // i² summed for i from 1 to 4 is 1 + 4 + 9 + 16 = 30.
            Assert.Equal("30", Show(store, "i 2 ^,2,o i 1 4 sum,4,f"));
            // The product of k for k from 1 to 4 is 24.
            Assert.Equal("24", Show(store, "k k 1 4 product,4,f"));
            // The integral of x² from 0 to 1 is 1/3, shown to four places.
            Assert.Equal("0.3333", Show(store, "x 2 ^,2,o x 0 1 int,4,f"));
            // The square root of −4 is the complex number 2i.
            Assert.Equal("2 i *", Show(store, "4 -,1,o sqrt,1,f"));
            Assert.Equal("1", Show(store, "π 2 /,2,o sin,1,f"));
            // nthroot takes the degree first, so this is the cube root of 27.
            Assert.Equal("3", Show(store, "3 27 nthroot,2,f"));
        }

        [Fact]
        public void AnswersAreFormatted()
        {
            var store = NewStore();
            Assert.Equal("0.667", Show(store, "2 3 /,2,o", 3));
            // With zeros on, 1/2 at two places keeps its trailing zero.
            Assert.Equal("0.50", Show(store, "1 2 /,2,o", 2, 0, FractionsType.Decimals, true));
            // Basic fractions keep 2/3 as a fraction instead of 0.667.
            Assert.Equal("2 3 /", Show(store, "2 3 /,2,o", 3, 0, FractionsType.Basic));
            Assert.Equal("0.667", Show(store, "2 3 /,2,o", 3, 0, FractionsType.None));
            // "=" gives Default: the profile's format (decimals); Off ("auto") shows simple fractions only.
            Assert.Equal("0.667", Show(store, "2 3 /,2,o", 3, 0, FractionsType.Default));
            Assert.Equal("1 2 / - 3.1416", Show(store, "1 2 /,2,o -,1,o", 4, 0, FractionsType.Off) + " " + Show(store, "π", 4, 0, FractionsType.Off));
            // With threshold 3, 12345 switches to the form 1.235 · 10⁴. With threshold 6 it stays
            // plain.
            Assert.Equal("1.235 10 4 ^ *", Show(store, "12345", 3, 3));
            Assert.Equal("12345", Show(store, "12345", 3, 6));
            // −0.000015 becomes −1.5 · 10⁻⁵.
            Assert.Equal("1.5 10 5 - ^ * -", Show(store, "0.000015 -,1,o", 3, 3));
            // Rounding to four significant figures turns 123456 into 123500.
            Assert.Equal("123500", Show(store, "123456", 4, 0, FractionsType.Decimals, false, true));
            Assert.Equal("1 2 i * -", Show(store, "1 2 i *,2,o -,2,o"));
            // e^(iπ) is shown as exactly −1, with no small leftover part.
            Assert.Equal("1 -", Show(store, "e i π *,2,o ^,2,o"));
            // ToTerms with no arguments still shows 0.1 + 0.2 as 0.3.
            Assert.Equal("0.3", Texts(Num(store, "0.1 0.2 +,2,o").obj.ToTerms()));
        }
    }
}
