using WinMorph.Shell;
using Xunit;

namespace WinMorph.Tests;

public class SpotCalcTests
{
    /// <summary>
    /// Power binds tighter than * and + and groups to the right. Unary minus binds looser than
    /// power, so -2^2 is -4.
    /// </summary>
    [Theory]
    [InlineData("2+3*4", 14)]
    [InlineData("(2+3)*4", 20)]
    [InlineData("2^3+1", 9)]        // the console gave 16
    [InlineData("1+2^3", 9)]        // the console gave 27
    [InlineData("2^3^2", 512)]      // power binds to the right
    [InlineData("-2^2", -4)]
    [InlineData("3*-2", -6)]
    [InlineData("10-4-3", 3)]
    [InlineData("1,5*2", 3)]        // German decimal comma
    [InlineData("1.5*2", 3)]
    [InlineData("7/2=", 3.5)]
    public void ComputesWithPrecedence(string text, double expected)
    {
        Assert.Equal(expected, SpotCalc.Eval(text)!.Value, 9);
    }

    /// <summary>
    /// Null for plain words, a lone number, unbalanced input and division by zero, even when the
    /// zero is computed.
    /// </summary>
    [Theory]
    [InlineData("notepad")]
    [InlineData("42")]              // a number alone is no sum
    [InlineData("2+")]
    [InlineData("(1+2")]
    [InlineData("1/0")]
    [InlineData("1/(2-2)")]
    [InlineData("c++ tutorial")]
    public void NonArithmeticOrBrokenTextGivesNull(string text)
    {
        Assert.Null(SpotCalc.Eval(text));
    }
}
