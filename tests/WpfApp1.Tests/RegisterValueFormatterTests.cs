/*
 * Tests RegisterValueFormatter. ByteOrder turns an order number 0 to 3, or a custom letter string,
 * into a permutation of byte indices. Format gathers scanned words at consecutive addresses,
 * reorders their bytes by that permutation and decodes them in the chosen display format. The
 * result is a row with display text, raw hex, end address and a note.
 */
namespace WpfApp1.Tests;

public sealed class RegisterValueFormatterTests
{
    private static RegisterDisplayFormat Format(string id) => RegisterValueFormatter.Formats.Single(f => f.Id == id);

    /// <summary>
    /// Builds results at consecutive addresses from address onward, keyed by function and address
    /// in the same way Format looks them up.
    /// </summary>
    private static Dictionary<(byte Function, int Address), RegisterScanResult?> Read(byte function, int address, params ushort[] values) =>
        values.Select((value, i) => new RegisterScanResult(address + i, function, value, new DateTime(2026, 1, 1, 0, 0, i), ""))
            .ToDictionary(r => (r.FunctionCode, r.Address), r => (RegisterScanResult?)r);

    /// <summary>
    /// For four bytes, 0 keeps ABCD, 1 swaps the words, 2 swaps the bytes inside each word, and 3
    /// reverses all. The custom string is trimmed and case-insensitive, so " cdab " equals order 1.
    /// </summary>
    [Theory]
    [InlineData(0, "", new[] { 0, 1, 2, 3 })]
    [InlineData(1, "", new[] { 2, 3, 0, 1 })]
    [InlineData(2, "", new[] { 1, 0, 3, 2 })]
    [InlineData(3, "", new[] { 3, 2, 1, 0 })]
    [InlineData(4, " cdab ", new[] { 2, 3, 0, 1 })]
    public void ByteOrderPermutesWordsAndBytes(int order, string custom, int[] expected) =>
        Assert.Equal(expected, RegisterValueFormatter.ByteOrder(4, order, custom));

    [Theory]
    [InlineData(4, "ABC")]
    [InlineData(4, "ABCE")]
    [InlineData(4, "AABC")]
    [InlineData(5, "")]
    public void ByteOrderRefusesBadOrders(int order, string custom) =>
        Assert.Throws<InvalidOperationException>(() => RegisterValueFormatter.ByteOrder(4, order, custom));

    /// <summary>
    /// For example, i32 with order 3 turns bytes FE FF FF FF into FF FF FF FE, which is -2. f32
    /// 0x3FC00000 is 1.5, and order 1 undoes the swapped words.
    /// </summary>
    [Theory]
    [InlineData("u16", 0, new ushort[] { 0xFFFE }, "65534")]
    [InlineData("i16", 0, new ushort[] { 0xFFFE }, "-2")]
    [InlineData("f32", 0, new ushort[] { 0x3FC0, 0x0000 }, "1.5")]
    [InlineData("f32", 1, new ushort[] { 0x0000, 0x3FC0 }, "1.5")]
    [InlineData("i32", 3, new ushort[] { 0xFEFF, 0xFFFF }, "-2")]
    [InlineData("bcd16", 0, new ushort[] { 0x12A4 }, "无效BCD")]
    [InlineData("ascii16", 0, new ushort[] { 0x4101 }, "A\\u0001")]
    public void FormatDecodesTheOrderedBytes(string id, int order, ushort[] values, string expected)
    {
        var format = Format(id);
        var row = RegisterValueFormatter.Format(100, 3, Read(3, 100, values), format, RegisterValueFormatter.ByteOrder(format.Words * 2, order, ""), 200);

        Assert.Equal(expected, row.DisplayValue);
        Assert.Equal(100 + format.Words - 1, row.EndAddress);
    }

    [Fact]
    public void FormatMarksInvalidText()
    {
        // C3 opens a two-byte UTF-8 sequence, but 28 is not a continuation byte, so the text is
        // invalid.
        var row = RegisterValueFormatter.Format(0, 4, Read(4, 0, 0xC328), Format("utf816"), [0, 1], 0);

        Assert.Equal("文本编码无效", row.DisplayValue);
    }

    [Fact]
    public void FormatNamesMissingWordsAndTheScanEnd()
    {
        // u32 needs address 101, but the scan end passed here is 100, so the missing word shows as
        // ???? and the note names 101 as beyond the scan range.
        var row = RegisterValueFormatter.Format(100, 3, Read(3, 100, 0x1234), Format("u32"), [0, 1, 2, 3], 100);

        Assert.Equal("数据不足", row.DisplayValue);
        Assert.Equal("1234 ????", row.RawValue);
        Assert.Equal("缺少地址：101（超出扫描范围）", row.Note);
    }

    [Fact]
    public void FormatKeepsBitsAsOneWord()
    {
        // Function 1 values are single bits, so even an eight-byte format shows one word and ends
        // at its start address.
        var row = RegisterValueFormatter.Format(5, 1, Read(1, 5, 1), Format("f64"), [0, 1, 2, 3, 4, 5, 6, 7], 5);

        Assert.Equal("1", row.DisplayValue);
        Assert.Equal(5, row.EndAddress);
    }
}
