/*
 * Turns raw 16-bit register reads into display rows. The format table says how many consecutive
 * registers each format spans, and ByteOrder builds a permutation over the register bytes, which
 * arrive big-endian. Format gathers the words for one address from a read map keyed by function
 * code and address, checks that all of them are present, applies the permutation and passes the
 * bytes to Decode. Missing words, bit functions and undecodable text each produce a row with an
 * explanatory note in place of a value.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WpfApp1;
internal enum OperationKind
{
    None,
    IdScan,
    AutoDetect,
    RegisterScan,
    WriteRegister,
    FunctionRequest
}

/// <summary>
/// One register or bit read by the scan; Note carries what the row shows beside it.
/// </summary>
internal sealed record RegisterScanResult(int Address, byte FunctionCode, ushort Value, DateTime Timestamp, string Note);

/// <summary>
/// ToString returns Label, so a bound list shows the label. Kind selects the Decode branch, and
/// Words is the register count.
/// </summary>
internal sealed record RegisterDisplayFormat(
    string Id,
    string Label,
    int Words,
    string Kind)
{
    public override string ToString() => Label;
}

internal sealed record RegisterDisplayRow(
    int Address,
    int EndAddress,
    byte FunctionCode,
    string DisplayValue,
    string RawValue,
    DateTime Timestamp,
    string Note)
{
    /// <summary>
    /// A single register shows as "100"; a two-word value at 100 shows as "100~101".
    /// </summary>
    public string AddressRange => Address == EndAddress ? Address.ToString() : $"{Address}~{EndAddress}";
    public string FunctionCodeLabel => $"{FunctionCode:X2}";
    public string TimestampText => Timestamp.ToString("HH:mm:ss.fff");
}

internal enum ModbusReadFailureKind
{
    None,
    NoResponse,
    ProtocolError,
    Cancelled
}

/// <summary>
/// Abstraction over the transport, where every request carries the slave id and a cancellation
/// token.
/// </summary>
internal interface IModbusChannel
{
    Task<ModbusReadTraceResult> ReadRegistersAsync(byte slaveId, ushort registerAddress, ushort quantity, byte functionCode, CancellationToken ct);
    Task<ModbusWriteTraceResult> WriteSingleRegisterAsync(byte slaveId, ushort registerAddress, ushort value, CancellationToken ct);
    Task<ModbusPduTraceResult> ExecutePduAsync(byte slaveId, byte[] pdu, CancellationToken ct);
    Task CloseAsync();
}

internal static class RegisterValueFormatter
{
    public static readonly RegisterDisplayFormat[] Formats = BuildFormats();

    /// <summary>
    /// Each of the 16, 32 and 64 bit widths gets eight entries spanning bits/16 registers:
    /// unsigned, signed, float and five byte-level views. Four single-register 8-bit views follow,
    /// giving 28 formats in all.
    /// </summary>
    private static RegisterDisplayFormat[] BuildFormats()
    {
        var output = new List<RegisterDisplayFormat>();
        foreach (var bits in new[] { 16, 32, 64 })
        {
            output.Add(new($"u{bits}", $"无符号整数 UInt{bits}", bits / 16, "unsigned"));
            output.Add(new($"i{bits}", $"有符号整数 Int{bits}", bits / 16, "signed"));
            output.Add(new($"f{bits}", $"IEEE 754 浮点 Float{bits}", bits / 16, "float"));
            foreach (var (kind, label) in new[] { ("hex", "十六进制"), ("binary", "二进制"), ("bcd", "无符号BCD"), ("ascii", "ASCII文本"), ("utf8", "UTF-8文本") })
                output.Add(new($"{kind}{bits}", $"{label} ({bits}位)", bits / 16, kind));
        }
        output.Add(new("u8high", "无符号 UInt8（高字节）", 1, "u8high"));
        output.Add(new("u8low", "无符号 UInt8（低字节）", 1, "u8low"));
        output.Add(new("i8high", "有符号 Int8（高字节）", 1, "i8high"));
        output.Add(new("i8low", "有符号 Int8（低字节）", 1, "i8low"));
        return output.ToArray();
    }

    /// <summary>
    /// Returns, for each output position, the index of the source byte. For orders 0 to 3, odd
    /// orders reverse the sequence of 2-byte words and orders 2 and 3 swap the bytes inside each
    /// word. With 4 bytes, order 0 gives [0,1,2,3], 1 gives [2,3,0,1], 2 gives [1,0,3,2] and 3
    /// gives [3,2,1,0].
    /// </summary>
    public static int[] ByteOrder(int byteCount, int order, string custom)
    {
        // A custom order is a letter string such as "CDAB" that names source bytes from A, each
        // exactly once, so "CDAB" maps to [2,3,0,1]. A wrong length, an out-of-range letter or a
        // repeat throws with an example.
        if (order == 4)
        {
            var text = custom.Trim().ToUpperInvariant();
            if (text.Length != byteCount || text.Any(c => c < 'A' || c >= 'A' + byteCount) || text.Distinct().Count() != byteCount)
                throw new InvalidOperationException($"自定义字节序必须包含A~{(char)('A' + byteCount - 1)}各一次，例如{new string(Enumerable.Range(0, byteCount).Select(i => (char)('A' + i)).ToArray())}。");
            return text.Select(c => c - 'A').ToArray();
        }
        if (order is < 0 or > 3) throw new InvalidOperationException("请选择有效字节序。");
        return Enumerable.Range(0, byteCount).Select(i =>
        {
            int pair = i / 2;
            if (order is 1 or 3) pair = byteCount / 2 - 1 - pair;
            return pair * 2 + ((order is 2 or 3) ? 1 - i % 2 : i % 2);
        }).ToArray();
    }

    public static RegisterDisplayRow Format(int address, byte function, IReadOnlyDictionary<(byte Function, int Address), RegisterScanResult?> raw, RegisterDisplayFormat format, int[] order, int end)
    {
        // Bit functions 1 and 2 always use one word, whatever the format's width.
        var words = function <= 2 ? 1 : format.Words;
        var rows = Enumerable.Range(0, words).Select(i => raw.GetValueOrDefault((function, address + i))).ToArray();
        var values = rows.OfType<RegisterScanResult>().ToArray();
        // The row's timestamp is the latest among the words that were read.
        var timestamp = values.Length == 0 ? default : values.Max(r => r.Timestamp);
        var raw16 = string.Join(" ", rows.Select(r => r is null ? "????" : $"{r.Value:X4}"));
        // Every absent word is listed. If the span runs past end, the note adds a flag, so a
        // two-word format at 100 with end 100 reports 101 as outside the scanned range.
        var missing = Enumerable.Range(0, words).Where(i => rows[i] is null).Select(i => address + i).ToArray();
        if (missing.Length > 0)
            return new(address, address + words - 1, function, "数据不足", raw16, timestamp, "缺少地址：" + string.Join(", ", missing) + (address + words - 1 > end ? "（超出扫描范围）" : ""));
        if (function <= 2)
            return new(address, address, function, rows[0]!.Value.ToString(), raw16, timestamp, "位数据，不应用多寄存器格式");
        // Each register contributes its high byte and then its low byte, so 0x1234 0x5678 gives 12
        // 34 56 78 before the order picks bytes by index.
        var bytes = values.SelectMany(r => new[] { (byte)(r.Value >> 8), (byte)r.Value }).ToArray();
        var ordered = order.Select(i => bytes[i]).ToArray();
        // The text encodings in Decode throw on invalid bytes, and that exception becomes a single
        // row marked as invalid text.
        try { return new(address, address + words - 1, function, Decode(ordered, format.Kind), raw16, timestamp, format.Label); }
        catch (DecoderFallbackException) { return new(address, address + words - 1, function, "文本编码无效", raw16, timestamp, "字节不能按所选编码解码"); }
    }

    /// <summary>
    /// Bytes are folded big-endian into one 64-bit value for the integer kinds. Signed reinterprets
    /// that value at 16, 32 or 64 bits according to byte count, so FF FE reads as -2. Floats read
    /// 2, 4 or 8 bytes as half, single or double precision.
    /// </summary>
    private static string Decode(byte[] bytes, string kind)
    {
        ulong unsigned = 0;
        foreach (var b in bytes) unsigned = unsigned << 8 | b;
        return kind switch
        {
            "unsigned" => unsigned.ToString(CultureInfo.InvariantCulture),
            "signed" => (bytes.Length switch { 2 => (short)unsigned, 4 => (int)unsigned, _ => (long)unsigned }).ToString(CultureInfo.InvariantCulture),
            "u8high" => bytes[0].ToString(CultureInfo.InvariantCulture),
            "u8low" => bytes[1].ToString(CultureInfo.InvariantCulture),
            "i8high" => ((sbyte)bytes[0]).ToString(CultureInfo.InvariantCulture),
            "i8low" => ((sbyte)bytes[1]).ToString(CultureInfo.InvariantCulture),
            "float" when bytes.Length == 2 => BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16BigEndian(bytes)).ToString("G5", CultureInfo.InvariantCulture),
            "float" when bytes.Length == 4 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(bytes)).ToString("G9", CultureInfo.InvariantCulture),
            "float" => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(bytes)).ToString("G17", CultureInfo.InvariantCulture),
            "hex" => "0x" + Convert.ToHexString(bytes),
            "binary" => string.Join(" ", bytes.Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))),
            "bcd" => bytes.Any(b => (b >> 4) > 9 || (b & 0x0F) > 9) ? "无效BCD" : Convert.ToHexString(bytes),
            "ascii" => Escape(Encoding.GetEncoding("us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes)),
            "utf8" => Escape(new UTF8Encoding(false, true).GetString(bytes)),
            _ => throw new InvalidOperationException("未知显示格式。")
        };
    }

    private static string Escape(string text) => string.Concat(text.Select(c => char.IsControl(c) ? $"\\u{(int)c:X4}" : c.ToString()));
}
