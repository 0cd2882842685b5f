/*
 * Checks that Tokenize splits text into typed tokens whose values join back to the input, and that
 * ShuntingYardParse puts them in postfix order. Show joins token values with single spaces for
 * comparison.
 */
namespace FXCorePreProc.Tests;

using System.IO;
using System.Linq;
using theShuntingYard;
using Xunit;

public class ShuntingYardTests
{
    static string Show(System.Collections.Generic.IEnumerable<ShuntingYard.Token> tokens)
    {
        return string.Join(" ", tokens.Select(token => token.Value));
    }

    [Fact]
    public void TokenizeGivesKindsAndJoinsBackToItsInput()
    {
        var parser = new ShuntingYard();
        var tokens = parser.Tokenize(new StringReader("(2*FMAX/FS-1)*0X10"));
        // 0X10 stays one Number because a digit run goes on through letters.
        Assert.Equal("( 2 * FMAX / FS - 1 ) * 0X10", Show(tokens));
        Assert.Equal(new[] { "Parenthesis", "Number", "Operator", "Variable", "Operator", "Variable", "Operator", "Number", "Parenthesis", "Operator", "Number" },
            tokens.Select(token => token.Type.ToString()));

        tokens = parser.Tokenize(new StringReader("SIG_IN+BUF#-3.14159"));
        // `#` and `-` come out as separate Operator tokens, while 3.14159 stays one Number.
        Assert.Equal("SIG_IN + BUF # - 3.14159", Show(tokens));
        Assert.Equal(ShuntingYard.TokenType.Variable, tokens[0].Type);
        Assert.Equal(ShuntingYard.TokenType.Number, tokens[5].Type);
        Assert.Equal("SIG_IN+BUF#-3.14159", string.Concat(tokens.Select(token => token.Value)));
    }

    /// <summary>
    /// In order: `^` groups right so D E ^ comes first; &amp; binds tighter than |; equal `-`
    /// operators group left; a leading minus is emitted after its operand; an unmatched `(` is
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData("A+B*C^D^E", "A B C D E ^ ^ * +")]
    [InlineData("(A+B)*C", "A B + C *")]
    [InlineData("A|B&C", "A B C & |")]
    [InlineData("A-B-C", "A B - C -")]
    [InlineData("-0.25", "0.25 -")]
    [InlineData("(A", "A")]
    public void ShuntingYardParseGivesPostfix(string text, string postfix)
    {
        var parser = new ShuntingYard();
        Assert.Equal(postfix, Show(parser.ShuntingYardParse(parser.Tokenize(new StringReader(text)))));
    }
}
