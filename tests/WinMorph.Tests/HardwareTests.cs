using WinMorph.Shell;
using Xunit;

namespace WinMorph.Tests;

public class HardwareTests
{
    /// <summary>
    /// 7500 s is 125 min, shown as 2 h 05 min; 3599 s rounds up to 60 min.
    /// </summary>
    [Theory]
    [InlineData(7500, false, "2 h 05 min")]
    [InlineData(7500, true, "2 Std. 05 Min.")]
    [InlineData(2700, false, "45 min")]
    [InlineData(3599, false, "1 h 00 min")]   // rounded to the minute, carried into the hour
    public void DurationReadsInBothLanguages(int seconds, bool de, string expected)
    {
        Assert.Equal(expected, Hardware.Duration(seconds, de));
    }
}
