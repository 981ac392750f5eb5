/*
 * Checks RegisterDisplayOverrides as rules keyed by function code and address. A rule covers as
 * many consecutive addresses as its format has words. A new rule evicts any same-function rule it
 * overlaps. A rule with a bad custom order is refused and leaves stored rules unchanged. Remove at
 * any covered address drops the whole rule.
 */
namespace WpfApp1.Tests;

public sealed class RegisterDisplayOverridesTests
{
    private static readonly RegisterDisplayFormat U32 = RegisterValueFormatter.Formats.Single(f => f.Id == "u32");
    private static readonly RegisterDisplayFormat U16 = RegisterValueFormatter.Formats.Single(f => f.Id == "u16");
    private readonly RegisterDisplayOverrides _overrides = new();

    [Fact]
    public void TwoWordRuleCoversItsSecondAddressOnlyForItsFunction()
    {
        var rule = new RegisterDisplayRule(100, 3, U32, 1, "");
        _overrides.Apply(rule);

        Assert.Same(rule, _overrides.Find(3, 101));
        Assert.Null(_overrides.Find(3, 102));
        Assert.Null(_overrides.Find(4, 100));
    }

    [Fact]
    public void OverlappingRuleReplacesTheOldOne()
    {
        // The u32 rule covers 100 and 101 under function 3. The replacement overlaps it only at
        // 101, yet the whole old rule goes, while the function-4 rule at 100 stays.
        _overrides.Apply(new RegisterDisplayRule(100, 3, U32, 0, ""));
        var other = new RegisterDisplayRule(100, 4, U16, 0, "");
        _overrides.Apply(other);
        var replacement = new RegisterDisplayRule(101, 3, U16, 2, "");
        _overrides.Apply(replacement);

        Assert.Null(_overrides.Find(3, 100));
        Assert.Same(replacement, _overrides.Find(3, 101));
        Assert.Same(other, _overrides.Find(4, 100));
    }

    [Fact]
    public void BadCustomOrderIsNotStored()
    {
        _overrides.Apply(new RegisterDisplayRule(100, 3, U16, 0, ""));

        // Order 4 selects the custom string, and ABCC repeats a letter, so Apply throws and keeps
        // the u16 rule.
        Assert.Throws<InvalidOperationException>(() => _overrides.Apply(new RegisterDisplayRule(100, 3, U32, 4, "ABCC")));
        Assert.Equal(U16, _overrides.Find(3, 100)!.Format);
        Assert.Null(_overrides.Find(3, 101));
    }

    [Fact]
    public void RemoveDropsTheRuleCoveringTheAddress()
    {
        _overrides.Apply(new RegisterDisplayRule(100, 3, U32, 0, ""));
        _overrides.Apply(new RegisterDisplayRule(200, 3, U16, 0, ""));

        _overrides.Remove(3, 101);

        Assert.Null(_overrides.Find(3, 100));
        Assert.NotNull(_overrides.Find(3, 200));
    }
}
