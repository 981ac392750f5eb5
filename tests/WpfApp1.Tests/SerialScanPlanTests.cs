/*
 * Checks that SerialScanPlan.Build expands baud, data bit, parity and stop bit candidates into
 * distinct settings for one port. It also checks that Build throws on an empty or invalid
 * candidate.
 */
using System.IO.Ports;

namespace WpfApp1.Tests;

public sealed class SerialScanPlanTests
{
    [Fact]
    public void BuildsEveryCombinationOnceWithBaudSlowest()
    {
        // The duplicate 9600 and One entries collapse, giving 2 bauds × 2 parities = 4 settings,
        // with parity varying fastest.
        var plan = SerialScanPlan.Build("COM3", 300, [9600, 19200, 9600], [8], [Parity.None, Parity.Even], [StopBits.One, StopBits.One]);

        Assert.Equal(
            [
                new SerialConnectionSettings("COM3", 9600, Parity.None, 8, StopBits.One, 300),
                new SerialConnectionSettings("COM3", 9600, Parity.Even, 8, StopBits.One, 300),
                new SerialConnectionSettings("COM3", 19200, Parity.None, 8, StopBits.One, 300),
                new SerialConnectionSettings("COM3", 19200, Parity.Even, 8, StopBits.One, 300),
            ],
            plan);
    }

    /// <summary>
    /// Each row spoils one list: no bauds, a zero baud, 9 data bits, a parity outside the enum, or
    /// StopBits.None.
    /// </summary>
    [Theory]
    [InlineData(new int[0], 8, Parity.None, StopBits.One)]
    [InlineData(new[] { 0 }, 8, Parity.None, StopBits.One)]
    [InlineData(new[] { 9600 }, 9, Parity.None, StopBits.One)]
    [InlineData(new[] { 9600 }, 8, (Parity)7, StopBits.One)]
    [InlineData(new[] { 9600 }, 8, Parity.None, StopBits.None)]
    public void RefusesEmptyOrInvalidCandidates(int[] bauds, int dataBits, Parity parity, StopBits stopBits) =>
        Assert.Throws<InvalidOperationException>(() => SerialScanPlan.Build("COM3", 300, bauds, [dataBits], [parity], [stopBits]));
}
