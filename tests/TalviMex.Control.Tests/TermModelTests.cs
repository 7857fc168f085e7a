/*
 * Tests the term model that other code works on: regrouping a long equation at the cursor,
 * building Entry trees and turning them back into term lists, inserting brackets that postfix
 * order needs, and writing terms as infix text. Each test builds its terms from postfix text with
 * Helpers.T, as in "f,2,f" for a function f of two arguments.
 */
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using Xunit;
using static TalviMex.Control.Tests.Helpers;

namespace TalviMex.Control.Tests
{
    public class TermModelTests
    {
        [Fact]
        public void BreakEquationRegroupsLongSumAtCursor()
        {
            // a+b+c+d with the cursor on b becomes (a+b)+(c+d), broken at the joining "+".
            Term[] terms = T("a b +,2,o c +,2,o d +,2,o");
            var breaks = new List<int>();
            // The cursor index is passed in an array so that BreakEquation can move it to the same
            // term's new position.
            int[] watch = { 1 };
            Term[] result = EquationBreaking.BreakEquation(breaks, terms, watch);
            Assert.Equal("a b + c d + +", Texts(result));
            Assert.Same(terms[1], result[watch[0]]);
            // Index 6 is the last "+" of the result, which is terms[4], the "+" that joined "a+b"
            // to "c".
            Assert.Equal(new[] { 6 }, breaks);
            Assert.Same(terms[4], result[6]);

            // A definition regroups its right side, keeping "b-c" whole; a second newline removes the break.
            terms = T("y a b +,2,o c -,2,o d +,2,o :,2,o");
            watch[0] = 3;
            breaks.Clear();
            result = EquationBreaking.BreakEquation(breaks, terms, watch);
            Assert.Equal("y a b c - d + + :", Texts(result));
            Assert.Equal(new[] { 7 }, breaks);
            // Breaking the already broken result again gives back the same array and empties the
            // list, so a second newline undoes the break.
            Assert.Same(result, EquationBreaking.BreakEquation(breaks, result, watch));
            Assert.Empty(breaks);
        }

        [Fact]
        public void CreateAndToTermsListRoundTrip()
        {
            Term[] terms = T("a b +,2,o (,1,b x 2 ^,2,o *,2,o 1 2 3 4 2 2 mat,6,f -,1,o el,2,f");
            Entry entry = Entry.Create(terms);
            Assert.Equal(terms, entry.ToTermsList());
            // 16 is one fewer than the 17 input terms, which is the count without the "(" term.
            Assert.Equal(16, entry.RecurseItemsCount);

            // CreateMeta drops "(" and keeps the source terms as tags.
            Term[] tags = Entry.CreateMeta(terms).ToTagsList().ToArray();
            Assert.Equal(terms.Where(t => t.Text != "(").ToArray(), tags);
            Assert.Same(terms[0], tags[0]);
            // An empty term array gives no entry at all.
            Assert.Null(Entry.Create(new Term[0]));
        }

        [Fact]
        public void TryFixStructureInsertsMissingBrackets()
        {
            // (a+b)*c
            Term[] terms = T("a b +,2,o c *,2,o");
            Assert.True(MathRegion.CheckForMissingParenthesis(ref terms));
            Assert.Equal(T("a b +,2,o (,1,b c *,2,o"), terms);
            // Once the bracket is in place, a second check finds nothing to add.
            Assert.False(MathRegion.CheckForMissingParenthesis(ref terms));

            terms = T("a b c -,2,o -,2,o a b +,2,o 2 ^,2,o a -,1,o !,1,o +,2,o +,2,o");
            Assert.True(MathRegion.CheckForMissingParenthesis(ref terms));
            Assert.Equal("a-(b-c)+(a+b)^2+(-a)!", TermsConverter.ToString(terms));

            // None needed: a+b*c, a fraction, an exponent, a function argument, a broken input.
            foreach (string s in new[] { "a b c *,2,o +,2,o", "a b +,2,o c d -,2,o /,2,o", "x a b +,2,o ^,2,o", "a b +,2,o sqrt,1,f", "a +,2,o" })
            {
                Term[] t = T(s);
                Assert.False(MathRegion.CheckForMissingParenthesis(ref t));
            }
        }

        [Fact]
        public void ToStringWritesInfix()
        {
            Assert.Equal("sqrt(a+b)*f(x;2)", TermsConverter.ToString(T("a b +,2,o sqrt,1,f x 2 f,2,f *,2,o")));
            // A definition, as the tooltip generates it.
            var definition = Expression.GeneratesDefinitionExpression(new Term("f", TermType.Function, 2),
                new[] { T("x"), T("y") }, Entry.Create(T("x y +,2,o 2 /,2,o")));
            // The "(" around "x+y" in the text comes from the division, not from the definition.
            Assert.Equal("f(x;y):(x+y)/2", TermsConverter.ToString(definition.ToArray()));
            Assert.Equal("'m", TermsConverter.ToString(T("'m")));
        }
    }
}
