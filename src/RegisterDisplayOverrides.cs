/*
 * Per-address display rules of the register grid. A rule starts at one address of one function
 * code and spans Format.Words registers; Find gives the rule that covers an address, Apply checks
 * the byte order first and then replaces the rules of that function code that it overlaps, and
 * Remove drops the rule that covers an address. Clear runs with every new scan.
 */
namespace WpfApp1;

internal sealed record RegisterDisplayRule(int Address, byte FunctionCode, RegisterDisplayFormat Format, int ByteOrder, string CustomOrder)
{
    public int EndAddress => Address + Format.Words - 1;
}

internal sealed class RegisterDisplayOverrides
{
    private readonly List<RegisterDisplayRule> _rules = [];

    public RegisterDisplayRule? Find(byte functionCode, int address) =>
        _rules.FirstOrDefault(r => r.FunctionCode == functionCode && address >= r.Address && address <= r.EndAddress);

    /// <summary>
    /// A bad custom order throws InvalidOperationException from ByteOrder and stores nothing.
    /// </summary>
    public void Apply(RegisterDisplayRule rule)
    {
        RegisterValueFormatter.ByteOrder(rule.Format.Words * 2, rule.ByteOrder, rule.CustomOrder);
        _rules.RemoveAll(r => r.FunctionCode == rule.FunctionCode && r.Address <= rule.EndAddress && rule.Address <= r.EndAddress);
        _rules.Add(rule);
    }

    public void Remove(byte functionCode, int address)
    {
        if (Find(functionCode, address) is { } rule)
        {
            _rules.Remove(rule);
        }
    }

    public void Clear() => _rules.Clear();
}
