/*
 * Pins down ModbusProtocol's pure helpers: request validation, hex parsing, read PDU building,
 * response parsing, RTU framing with its CRC in either byte order, prediction of the RTU reply
 * length, and conversion of raw PDU traces into read and write traces. Malformed input fails with
 * ModbusProtocolException, except hex text, which fails with InvalidOperationException.
 */
namespace WpfApp1.Tests;

public sealed class ModbusProtocolTests
{
    /// <summary>
    /// Each row breaks one rule. 00 7E asks for 126 registers, one more than function 03 allows.
    /// Start FF FF with two coils runs past address 65535. Two registers need a byte count of 4,
    /// not 2. Three coils use only the low three bits, so 0F sets a padding bit.
    /// </summary>
    [Theory]
    [InlineData("")]                          // empty PDU
    [InlineData("80")]                        // function above 7F
    [InlineData("03 00 00 00 00")]            // quantity 0
    [InlineData("03 00 00 00 7E")]            // 126 registers
    [InlineData("01 FF FF 00 02")]            // range past 65535
    [InlineData("03 00 00 00")]               // short read
    [InlineData("05 00 00 12 34")]            // coil value other than FF00/0000
    [InlineData("10 00 00 00 02 02 00 01")]   // byte count against quantity
    [InlineData("0F 00 00 00 03 01 0F")]      // padding bits set
    [InlineData("08 00 05 00 00")]            // undefined diagnostic
    [InlineData("08 00 03 00 0A")]            // ASCII delimiter with a nonzero low byte
    [InlineData("2B 0E 01 03")]               // basic identification object 03
    [InlineData("14 07 06 00 00 00 00 00 01")] // file number 0
    public void ValidateRequestRefusesMalformedPdus(string hex) =>
        Assert.Throws<ModbusProtocolException>(() => ModbusProtocol.ValidateRequest(ModbusProtocol.ParseHex(hex)));

    /// <summary>
    /// The accepted cases are: two registers with byte count 04, diagnostic subfunction 00 with
    /// arbitrary echo data, subfunction 03 with the delimiter in the high byte and a zero low byte,
    /// and basic identification starting at object 00.
    /// </summary>
    [Theory]
    [InlineData("10 00 00 00 02 04 00 01 00 02")]
    [InlineData("08 00 00 12 34 56 78")]
    [InlineData("08 00 03 0A 00")]            // ASCII delimiter LF
    [InlineData("2B 0E 01 00")]
    public void ValidateRequestAcceptsWellFormedPdus(string hex) =>
        ModbusProtocol.ValidateRequest(ModbusProtocol.ParseHex(hex));

    [Fact]
    public void ParseHexRefusesHalfBytesAndBadDigits()
    {
        // Hyphens act as separators and lowercase digits are read. "0 1 F" fails because its
        // digits are lone half bytes, and "0x01" fails because x is not a hex digit.
        Assert.Equal(new byte[] { 0x01, 0xFF }, ModbusProtocol.ParseHex("01-ff"));
        Assert.Throws<InvalidOperationException>(() => ModbusProtocol.ParseHex("0 1 F"));
        Assert.Throws<InvalidOperationException>(() => ModbusProtocol.ParseHex("0x01"));
    }

    [Fact]
    public void BuildReadPduAllowsOnlyReadFunctions() =>
        Assert.Throws<ModbusProtocolException>(() => ModbusProtocol.BuildReadPdu(0x06, 0, 1));

    [Fact]
    public void ParseResponseDecodesRegistersBitsAndExceptions()
    {
        // The 01 reply packs coils LSB first: 05 sets coils 0 and 2, and 02 sets coil 9. 83 is
        // function 03 with its high bit set, and 02 is the exception code.
        var registers = ModbusProtocol.ParseResponse(ModbusProtocol.ParseHex("03 00 0A 00 02"), ModbusProtocol.ParseHex("03 04 12 34 FF FE"));
        var bits = ModbusProtocol.ParseResponse(ModbusProtocol.ParseHex("01 00 00 00 0A"), ModbusProtocol.ParseHex("01 02 05 02"));
        var exception = ModbusProtocol.ParseResponse(ModbusProtocol.ParseHex("03 00 0A 00 02"), ModbusProtocol.ParseHex("83 02"));

        Assert.Equal([0x1234, 0xFFFE], registers.Values);
        Assert.Equal([1, 0, 1, 0, 0, 0, 0, 0, 0, 1], bits.Values);
        Assert.Equal((byte)0x02, exception.ExceptionCode);
        Assert.False(exception.IsSuccess);
        Assert.Empty(exception.Values);
    }

    /// <summary>
    /// 83 00 is refused because exception code zero is not valid. 0D for three coils sets bit 3,
    /// which lies outside the quantity.
    /// </summary>
    [Theory]
    [InlineData("03 00 00 00 02", "03 04 00 01")]       // short frame
    [InlineData("03 00 00 00 02", "03 02 00 01")]       // fewer registers than asked
    [InlineData("03 00 00 00 02", "04 04 00 01 00 02")] // other function
    [InlineData("03 00 00 00 02", "83 00")]             // exception code 00
    [InlineData("06 00 01 00 05", "06 00 01 00 06")]    // write echo differs
    [InlineData("01 00 00 00 03", "01 01 0D")]          // padding bits set
    public void ParseResponseRefusesMalformedReplies(string request, string reply) =>
        Assert.Throws<ModbusProtocolException>(() => ModbusProtocol.ParseResponse(ModbusProtocol.ParseHex(request), ModbusProtocol.ParseHex(reply)));

    [Fact]
    public void RtuFramesCarryTheCrcInEitherByteOrder()
    {
        byte[] pdu = ModbusProtocol.ParseHex("03 00 00 00 01");

        // With the flag off, the CRC goes out low byte first (84 0A); with it on, the bytes are
        // swapped (0A 84). Unwrap refuses a frame whose CRC order does not match the flag, a frame
        // from another unit id, and the three-byte 01 83 02.
        Assert.Equal(ModbusProtocol.ParseHex("01 03 00 00 00 01 84 0A"), ModbusProtocol.WrapRtu(1, pdu, false));
        Assert.Equal(ModbusProtocol.ParseHex("01 03 00 00 00 01 0A 84"), ModbusProtocol.WrapRtu(1, pdu, true));
        Assert.Equal(pdu, ModbusProtocol.UnwrapRtu(ModbusProtocol.ParseHex("01 03 00 00 00 01 0A 84"), 1, true));
        Assert.Throws<ModbusProtocolException>(() => ModbusProtocol.UnwrapRtu(ModbusProtocol.ParseHex("01 03 00 00 00 01 0A 84"), 1, false));
        Assert.Throws<ModbusProtocolException>(() => ModbusProtocol.UnwrapRtu(ModbusProtocol.ParseHex("01 03 00 00 00 01 84 0A"), 2, false));
        Assert.Throws<ModbusProtocolException>(() => ModbusProtocol.UnwrapRtu(ModbusProtocol.ParseHex("01 83 02"), 1, false));
    }

    /// <summary>
    /// The length is null until the known head fixes it. Examples: an exception reply is 5 bytes;
    /// 03 with byte count 04 gives 3+4+2=9; the 10 echo is 8; function 18's two-byte count 0006
    /// gives 4+6+2=12; and unknown function 41 stays null.
    /// </summary>
    [Theory]
    [InlineData("01", null)]
    [InlineData("01 83", 5)]
    [InlineData("01 03", null)]
    [InlineData("01 03 04", 9)]
    [InlineData("01 10", 8)]
    [InlineData("01 18 00 06", 12)]
    [InlineData("01 41", null)]
    public void RtuResponseLengthFollowsTheFunction(string head, int? expected) =>
        Assert.Equal(expected, ModbusProtocol.GetRtuResponseLength(ModbusProtocol.ParseHex(head)));

    [Fact]
    public void TracesCarryTheResponseOrItsAbsence()
    {
        // The null Response passed with NoResponse must stay null in the read trace while its kind
        // and message carry over. The answered write echo 00 05 00 09 becomes a write response for
        // slave 3, address 5, value 9.
        var response = new ModbusPduResponse(0x06, [0, 5, 0, 9], [], null, "");
        var answered = new ModbusPduTraceResult([1], [2], response, ModbusReadFailureKind.None, null!);
        var silent = new ModbusPduTraceResult([1], [], null!, ModbusReadFailureKind.NoResponse, "timeout");

        var write = ModbusProtocol.ToWriteTrace(answered, 3, 5, 9);
        var read = ModbusProtocol.ToReadTrace(silent, 3);

        Assert.Equal(new ModbusWriteResponse(3, 0x06, 5, 9, null), write.Response);
        Assert.Null(read.Response);
        Assert.Equal(ModbusReadFailureKind.NoResponse, read.FailureKind);
        Assert.Equal("timeout", read.FailureMessage);
    }
}
