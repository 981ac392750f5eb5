/*
 * Checks that the machine code is the same on repeated calls and has eight dash-separated groups
 * of four uppercase hex digits.
 */
namespace WpfApp1.Tests;

public sealed class MachineCodeProviderTests
{
    [Fact]
    public void MachineCodeIsStableHexInGroupsOfFour()
    {
        var code = MachineCodeProvider.GetMachineCode();

        Assert.Equal(code, MachineCodeProvider.GetMachineCode());
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){7}$", code);
    }
}
