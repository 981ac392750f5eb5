/*
 * Builds, checks and decodes Modbus request and response PDUs, and frames them with a slave id and
 * CRC for RTU serial links. A request is checked by ValidateRequest (BuildReadPdu does this for
 * scans) and framed by WrapRtu. Incoming bytes are sized with GetRtuResponseLength, stripped and
 * CRC-checked by UnwrapRtu, then matched against the original request by ParseResponse, which
 * returns a readable description. Rule checks throw ModbusProtocolException through Require, while
 * ParseHex throws InvalidOperationException. The only shared state is the read-only Functions
 * table.
 */
using System.Text;

namespace WpfApp1;

internal static class ModbusProtocol
{
    /// <summary>
    /// Catalogue of supported function codes. Example is the hex text of the data bytes that follow
    /// the function code, in the form ParseHex accepts. Codes flagged SerialOnly are marked that
    /// way here; nothing in this class enforces the flag.
    /// </summary>
    public static readonly ModbusFunction[] Functions =
    [
        new(0x01, "读线圈", "00 00 00 08", "起始地址(2字节) 数量(2字节，1~2000)"), new(0x02, "读离散输入", "00 00 00 08", "起始地址(2) 数量(2，1~2000)"),
        new(0x03, "读保持寄存器", "00 00 00 01", "起始地址(2) 数量(2，1~125)"), new(0x04, "读输入寄存器", "00 00 00 01", "起始地址(2) 数量(2，1~125)"),
        new(0x05, "写单线圈", "00 00 FF 00", "地址(2) 值(2)：FF 00=开，00 00=关"), new(0x06, "写单寄存器", "00 00 00 01", "地址(2) 值(2)"),
        new(0x07, "读异常状态", "", "无需数据；返回8位异常状态。", SerialOnly: true), new(0x08, "诊断", "00 00 12 34", "子功能(2) 数据(2)；00=回送，01=重启，04=只听，0A=清计数，其他见说明。", SerialOnly: true),
        new(0x0B, "读通信事件计数", "", "无需数据；返回状态与事件计数。", SerialOnly: true), new(0x0C, "读通信事件日志", "", "无需数据；返回状态、事件数、消息数和事件字节。", SerialOnly: true),
        new(0x0F, "写多线圈", "00 00 00 08 01 55", "起址(2) 数量(2，1~1968) 字节数(1) 位数据(低位在前)"),
        new(0x10, "写多寄存器", "00 00 00 02 04 00 01 00 02", "起址(2) 数量(2，1~123) 字节数(1) 寄存器值(各2字节)"),
        new(0x11, "读从站标识", "", "无需数据；返回从站ID、运行指示及附加数据。", SerialOnly: true),
        new(0x14, "读文件记录", "07 06 00 01 00 00 00 01", "字节数(1)；每组：06 文件号(2，1~65535) 记录号(2，0~9999) 长度(2)"),
        new(0x15, "写文件记录", "09 06 00 01 00 00 00 01 12 34", "字节数(1)；每组：06 文件号(2) 记录号(2) 长度(2) 值(各2字节)"),
        new(0x16, "掩码写寄存器", "00 00 FF 00 00 01", "地址(2) AND掩码(2) OR掩码(2)"),
        new(0x17, "读写多寄存器", "00 00 00 01 00 00 00 01 02 00 01", "读起址(2) 读数量(2，1~125) 写起址(2) 写数量(2，1~121) 写字节数(1) 写值"),
        new(0x18, "读FIFO队列", "00 00", "FIFO指针地址(2)"),
        new(0x2B, "封装接口 / 设备标识", "0E 01 00", "MEI=0E时：0E 访问级别(01~04) 对象ID；MEI=0D为CANopen原始数据。")
    ];

    /// <summary>
    /// Spaces, '-' and ',' are removed before decoding, so "00-01,FF" and "00 01 FF" both give
    /// three bytes. An odd digit count or a "0x" prefix is rejected. Empty or blank input yields an
    /// empty array.
    /// </summary>
    public static byte[] ParseHex(string text)
    {
        var compact = new string(text.Where(c => !char.IsWhiteSpace(c) && c is not '-' and not ',').ToArray());
        if (compact.Length % 2 != 0) throw new InvalidOperationException("十六进制数据必须由完整字节组成，例如 00 01 FF。");
        try { return Convert.FromHexString(compact); }
        catch (FormatException) { throw new InvalidOperationException("数据包含无效十六进制字符；请仅输入 00~FF，不带 0x。"); }
    }

    /// <summary>
    /// Produces the five-byte PDU function, address high, address low, quantity high, quantity low.
    /// For example, function 03, address 0x0010 and quantity 2 give 03 00 10 00 02. The
    /// function-code check runs before ValidateRequest, so scans can never emit a write.
    /// </summary>
    public static byte[] BuildReadPdu(byte function, ushort address, ushort quantity)
    {
        var pdu = new[] { function, (byte)(address >> 8), (byte)address, (byte)(quantity >> 8), (byte)quantity };
        Require(function is >= 0x01 and <= 0x04, "扫描仅允许使用 01/02/03/04 只读功能码。");
        ValidateRequest(pdu);
        return pdu;
    }

    /// <summary>
    /// True for the listed read functions, for 0x2B with MEI 0x0E, and for diagnostics 0x08 whose
    /// sub-function is 0x00, 0x02 or 0x0B to 0x12 (the decimal 11 to 18 in the pattern). In that
    /// pattern `and` binds tighter than `or`. The PDU must not be empty, because pdu[0] is read
    /// unconditionally.
    /// </summary>
    public static bool IsReadOnly(byte[] pdu) => pdu[0] is 0x01 or 0x02 or 0x03 or 0x04 or 0x07 or 0x0B or 0x0C or 0x11 or 0x14 or 0x18 || pdu[0] == 0x2B && pdu.Length > 1 && pdu[1] == 0x0E || pdu[0] == 0x08 && pdu.Length >= 3 && Word(pdu, 1) is >= 11 and <= 18 or 0x00 or 0x02;

    /// <summary>
    /// Only the overall length (1 to 253) and the request range 01 to 7F are checked for every
    /// code; codes not listed in the switch pass with just those checks.
    /// </summary>
    public static void ValidateRequest(byte[] pdu)
    {
        Require(pdu.Length is >= 1 and <= 253, "PDU长度必须在1~253字节之间。");
        byte f = pdu[0]; Require(f is >= 1 and <= 127, "请求功能码必须在01~7F之间。");
        switch (f)
        {
            // Bit reads (01, 02) allow up to 2000 items and register reads (03, 04) up to 125.
            case 0x01 or 0x02 or 0x03 or 0x04: Size(pdu, 5); Range(pdu, 1, 3, pdu[0] <= 2 ? 2000 : 125); break;
            case 0x05: Size(pdu, 5); Require(Word(pdu, 3) is 0 or 0xFF00, "单线圈值只能为 FF00 或 0000。"); break;
            case 0x06: Size(pdu, 5); break;
            case 0x07: case 0x0B: case 0x0C: case 0x11: Size(pdu, 1); break;
            case 0x08: ValidateDiagnostic(pdu); break;
            case 0x0F or 0x10:
                Require(pdu.Length >= 7, "多写请求过短。"); Range(pdu, 1, 3, pdu[0] == 0x0F ? 1968 : 123);
                // Coil data takes ceil(quantity/8) bytes and register data takes two bytes per
                // register. For 0F 00 00 00 08 01 55, a quantity of 8 gives 1 byte, so pdu[5] must
                // be 1 and the length 6 + 1 = 7.
                int dataLen = pdu[0] == 0x0F ? (Word(pdu, 3) + 7) / 8 : Word(pdu, 3) * 2;
                Require(pdu[5] == dataLen && pdu.Length == 6 + dataLen, "写入字节数、数量与实际数据不匹配。");
                if (pdu[0] == 0x0F) CheckPadding(pdu[^1], Word(pdu, 3));
                break;
            case 0x14 or 0x15: ValidateFileRequest(pdu); break;
            case 0x16: Size(pdu, 7); break;
            case 0x17:
                // Layout is read address and quantity at offsets 1 and 3, write address and
                // quantity at 5 and 7, and the byte count at 9. The sample 17 00 00 00 01 00 00 00
                // 01 02 00 01 has a write quantity of 1, so the byte count is 2 and the length is
                // 10 + 2 = 12.
                Require(pdu.Length >= 12, "读写多寄存器请求过短。"); Range(pdu, 1, 3, 125); Range(pdu, 5, 7, 121);
                Require(pdu[9] == Word(pdu, 7) * 2 && pdu.Length == 10 + pdu[9], "读写请求的写入数据长度不匹配。"); break;
            case 0x18: Size(pdu, 3); break;
            case 0x2B: ValidateEncapsulate(pdu); break;
        }
    }

    /// <summary>
    /// Walks the 7-byte sub-request groups (06, file, record, length). In write requests each group
    /// is followed by its record data.
    /// </summary>
    private static void ValidateFileRequest(byte[] pdu)
    {
        // Byte 1 must count every byte after itself, and the minimum of 9 bytes guarantees at
        // least one complete group header.
        Require(pdu.Length >= 9 && pdu[1] == pdu.Length - 2 && pdu[1] <= (pdu[0] == 0x14 ? 245 : 251), "文件记录字节数不正确。");
        int offset = 2, responseCount = 2;
        while (offset < pdu.Length)
        {
            Require(offset + 7 <= pdu.Length && pdu[offset] == 0x06, "文件记录引用类型必须为06，且头部完整。");
            ushort fileNumber = Word(pdu, offset + 1), len = Word(pdu, offset + 5);
            Require(fileNumber >= 1 && Word(pdu, offset + 3) <= 9999 && len is >= 1 and <= 125, "文件号、记录号或记录长度超出标准范围。");
            // Estimates the read reply: 2 bytes of function and byte count, then per group a
            // length byte, a reference byte and len words. The sample 14 07 06 00 01 00 00 00 01
            // gives 2 + 2 + 2 = 6.
            responseCount += 2 + len * 2;
            // Only 0x15 carries len*2 data bytes after the header. The next check rejects a group
            // whose data runs past the end.
            offset += 7 + (pdu[0] == 0x15 ? len * 2 : 0);
            Require(offset <= pdu.Length, "文件记录写入数据不足。");
        }
        Require(offset == pdu.Length, "文件记录长度错误。");
        if (pdu[0] == 0x14) Require(responseCount <= 253, "文件记录响应将超过253字节，请减少读取长度。");
    }

    /// <summary>
    /// Expects the request PDU that produced this reply, because quantities, addresses and echoes
    /// are taken from it. An exception reply has the request's code with bit 7 set and exactly one
    /// non-zero code byte.
    /// </summary>
    public static ModbusPduResponse ParseResponse(byte[] request, byte[] pdu)
    {
        Require(pdu.Length is >= 1 and <= 253, "响应PDU长度无效。");
        if (pdu[0] == (request[0] | 0x80)) { Size(pdu, 2); Require(pdu[1] != 0, "异常码不能为00。"); return new ModbusPduResponse(pdu[0], pdu[1..], [], pdu[1], $"异常码 0x{pdu[1]:X2}：{ExceptionName(pdu[1])}"); }
        Require(pdu[0] == request[0], $"功能码不匹配，期望{request[0]:X2}，收到{pdu[0]:X2}。");
        switch (pdu[0])
        {
            case 0x01 or 0x02:
                // Bits are packed least-significant first. With quantity 10 the reply needs 2 data
                // bytes, item 9 is bit 1 of the second data byte, and the top 6 bits of that byte
                // must be zero.
                ushort qty = Word(request, 3); ByteCount(pdu); Require(pdu[1] == (qty + 7) / 8, "线圈/离散输入响应数量不符。"); CheckPadding(pdu[^1], qty);
                var bits = Enumerable.Range(0, qty).Select(i => (ushort)((pdu[2 + i / 8] >> (i % 8)) & 1)).ToArray(); return new(pdu[0], pdu[1..], bits, null, FormatValues(bits, Word(request, 1)));
            // For 0x17, offset 3 of the request is the read quantity and offset 1 is the read
            // address, so the same decoding serves all three codes.
            case 0x03 or 0x04 or 0x17: ByteCount(pdu); Require(pdu[1] == Word(request, 3) * 2, "寄存器响应数量不符。"); var regs = Words(pdu, 2, pdu[1]); return new(pdu[0], pdu[1..], regs, null, FormatValues(regs, Word(request, 1)));
            case 0x05 or 0x06 or 0x16: Require(pdu.SequenceEqual(request), "写入响应与请求不一致。"); return new(pdu[0], pdu[1..], [], null, $"写入成功，地址 {Word(pdu, 1)}；回显 {Convert.ToHexString(pdu[3..])}");
            case 0x0F or 0x10: Size(pdu, 5); Require(pdu.AsSpan(1).SequenceEqual(request.AsSpan(1,4)), "多写响应的地址/数量不匹配。"); return new(pdu[0], pdu[1..], [], null, $"写入成功，起始地址 {Word(pdu, 1)}，数量 {Word(pdu, 3)}");
            case 0x07: Size(pdu, 2); return new(pdu[0], pdu[1..], [], null, $"异常状态 0x{pdu[1]:X2}，位7~0：{Convert.ToString(pdu[1],2).PadLeft(8,'0')}");
            // Every sub-function must echo the request's length and sub-function code.
            // Sub-functions 0, 1, 3, 0x0A and 0x14 must also echo the data exactly.
            case 0x08: Require(pdu.Length == request.Length && Word(pdu, 1) == Word(request, 1), "诊断子功能或响应长度不匹配。"); ushort sub = Word(request, 1); if (sub is 0 or 1 or 3 or 0x0A or 0x14) Require(pdu.SequenceEqual(request), "诊断回显不匹配。"); return new(pdu[0], pdu[1..], [], null, $"诊断子功能 0x{sub:X4}，返回数据 {Convert.ToHexString(pdu[3..])}");
            case 0x0B: Size(pdu, 5); return new(pdu[0], pdu[1..], [], null, $"状态 0x{Word(pdu,1):X4}，事件计数 {Word(pdu,3)}");
            // Byte 1 is the byte count, followed by status, event count and message count words,
            // so the log bytes start at offset 8.
            case 0x0C: ByteCount(pdu); Require(pdu[1] is >= 6 and <= 70, "通信事件日志长度无效。"); return new(pdu[0], pdu[1..], [], null, $"状态 0x{Word(pdu,2):X4}，事件计数 {Word(pdu,4)}，消息计数 {Word(pdu,6)}；事件 {Convert.ToHexString(pdu[8..])}");
            case 0x11: ByteCount(pdu); Require(pdu[1] >= 2 && pdu[3] is 0 or 0xFF, "从站标识响应无效。"); return new(pdu[0], pdu[1..], [], null, $"从站ID {pdu[2]}，运行 {(pdu[3] == 0xFF ? "ON":"OFF")}；附加数据 {Convert.ToHexString(pdu[4..])}");
            // Reply groups are matched in order with the 7-byte request groups. Each reply group
            // length must be 1 + 2 × the requested record length, and both lists must end
            // together. For a request length of 1, a valid reply is 14 04 03 06 12 34.
            case 0x14: ByteCount(pdu); int o=2, reqOffset=2; var groups=new List<string>(); while(o<pdu.Length){Require(o+2<=pdu.Length && reqOffset+7<=request.Length,"文件记录响应头不完整。");byte gl=pdu[o]; Require(gl==1+Word(request,reqOffset+5)*2 && o+1+gl<=pdu.Length && pdu[o+1]==6,"文件记录子响应长度/引用类型错误。");var vals=Words(pdu,o+2,gl-1);groups.Add($"文件{Word(request,reqOffset+1)} 记录{Word(request,reqOffset+3)}：{string.Join(", ",vals)}");o+=1+gl;reqOffset+=7;} Require(reqOffset==request.Length,"文件记录响应组数不匹配。"); return new(pdu[0],pdu[1..],[],null,string.Join(Environment.NewLine,groups));
            case 0x15: Require(pdu.SequenceEqual(request), "写文件记录回显不匹配。"); return new(pdu[0], pdu[1..], [], null, "文件记录写入成功，完整回显匹配。");
            // Bytes 1 and 2 hold a two-byte byte count that covers the FIFO count word and the
            // values, so the count word plus up to 31 registers must add up exactly.
            case 0x18: Require(pdu.Length >= 5 && Word(pdu,1) == pdu.Length - 3, "FIFO字节数错误。"); ushort count=Word(pdu,3); Require(count<=31 && Word(pdu,1)==2+count*2, "FIFO数量错误。"); var fifo=Words(pdu,5,count*2); return new(pdu[0],pdu[1..],fifo,null,$"FIFO数量 {count}：{string.Join(", ",fifo)}");
            // Objects start at offset 7 as id, length, bytes. Ids must rise strictly and be no
            // lower than the requested object, the objects must fill the reply exactly, and a
            // reply that says more follows must give a next id above the last one read.
            case 0x2B when request[1]==0x0E: Require(pdu.Length>=7 && pdu[1]==0x0E && pdu[2]==request[2],"设备标识响应头不匹配。");int basic=pdu[3]&0x7F; Require(basic is>=1 and<=3 && pdu[4] is 0 or 0xFF,"设备标识一致性级别/后续标志无效。");int p=7; var lines=new List<string>();int last=-1;for(int i=0;i<pdu[6];i++){Require(p+2<=pdu.Length,"设备标识对象头不完整。");byte id=pdu[p++],l=pdu[p++];Require(id>last && id>=request[3] && p+l<=pdu.Length,"设备标识对象顺序/长度错误。");last=id;lines.Add($"对象0x{id:X2}: {Encoding.ASCII.GetString(pdu,p,l)} [HEX {Convert.ToHexString(pdu.AsSpan(p,l))}]");p+=l;} Require(p==pdu.Length,"设备标识响应有多余数据。"); if(request[2]==4) Require(pdu[6]==1 && pdu[7]==request[3] && pdu[4]==0,"单对象标识响应不匹配。"); if(pdu[4]==0xFF) Require(pdu[6]>0 && pdu[5]>last,"设备标识后续对象ID无效。"); return new(pdu[0],pdu[1..],[],null,$"一致性级别 0x{pdu[3]:X2}，后续 {(pdu[4]==0xFF?$"有（将对象ID改为{pdu[5]:X2}继续读取）":"无")}{Environment.NewLine}{string.Join(Environment.NewLine,lines)}");
            // Codes without a decoder, and 0x2B with MEI 0D, are only checked for function code
            // (and MEI), then shown as raw hex.
            default: if (request[0]==0x2B) Require(pdu.Length>=2 && pdu[1]==request[1],"MEI类型不匹配。");return new(pdu[0], pdu[1..], [], null, $"原始响应数据：{Convert.ToHexString(pdu[1..])}（仅校验帧与功能码；内容按设备协议解释）");
        }
    }

    /// <summary>
    /// Works on the partial RTU frame (slave, function, ...). Returns the full expected length
    /// including the 2 CRC bytes, or null when too few bytes have arrived or the code cannot be
    /// sized here, such as 0x08.
    /// </summary>
    public static int? GetRtuResponseLength(IReadOnlyList<byte> frame)
    {
        if (frame.Count < 2) return null;
        byte f = frame[1];
        // An exception frame is always slave, function, code and CRC, which is 5 bytes.
        if ((f & 0x80) != 0) return 5;
        switch (f)
        {
            case 0x01 or 0x02 or 0x03 or 0x04 or 0x0C or 0x11 or 0x14 or 0x15 or 0x17:
                // Slave, function and count bytes, then count data bytes, then CRC: 3 + count + 2.
                if (frame.Count < 3) return null; return 5 + frame[2];
            case 0x05 or 0x06 or 0x0F or 0x10: return 8;
            case 0x07: return 5;
            case 0x0B: return 8;
            case 0x16: return 10;
            // FIFO replies use a two-byte count at offsets 2 and 3, so the total is 4 header bytes
            // + count + 2 CRC.
            case 0x18: if (frame.Count < 4) return null; return 6 + ((frame[2] << 8) | frame[3]);
            case 0x2B when frame.Count >= 3 && frame[2] == 14:
                // Index 7 holds the object count and objects begin at 8, each sized by its length
                // byte at position+1. Once the size passes 254, 257 is returned, which exceeds the
                // 256-byte limit that UnwrapRtu enforces.
                if (frame.Count < 8) return null; int position = 8; for (int i=0;i<frame[7];i++){if(frame.Count<position+2)return null;position+=2+frame[position+1];if(position>254)return 257;} return position+2;
            default: return null;
        }
    }

    /// <summary>
    /// The standard CRC order is low byte first. Setting swap sends the high byte first for devices
    /// that expect that order.
    /// </summary>
    public static byte[] WrapRtu(byte slaveId, byte[] pdu, bool swap)
    {
        var result = new byte[pdu.Length + 3]; result[0] = slaveId; pdu.CopyTo(result, 1);
        ushort crc = ComputeCrc(result.AsSpan(0, result.Length - 2));
        result[^2] = swap ? (byte)(crc >> 8) : (byte)crc; result[^1] = swap ? (byte)crc : (byte)(crc >> 8);
        return result;
    }

    /// <summary>
    /// The swap flag must match the one used by WrapRtu. The returned PDU excludes the slave byte
    /// and the two CRC bytes.
    /// </summary>
    public static byte[] UnwrapRtu(byte[] frame, byte slaveId, bool swap)
    {
        Require(frame.Length is >= 4 and <= 256, "RTU响应长度无效。"); Require(frame[0] == slaveId, "RTU从站ID不匹配。");
        ushort crc = ComputeCrc(frame.AsSpan(0, frame.Length - 2));
        Require(frame[^2] == (swap ? (byte)(crc >> 8) : (byte)crc) && frame[^1] == (swap ? (byte)crc : (byte)(crc >> 8)), "CRC校验失败。");
        return frame[1..^2];
    }

    /// <summary>
    /// CRC-16/Modbus: starts at 0xFFFF and uses the reflected polynomial 0xA001. Empty input
    /// returns 0xFFFF.
    /// </summary>
    public static ushort ComputeCrc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF; foreach (byte b in data) { crc ^= b; for (int i=0;i<8;i++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1); }
        return crc;
    }

    /// <summary>
    /// Copies the frames and failure details unchanged. A null Response stays null, and otherwise
    /// the decoded values are tagged with the slave id.
    /// </summary>
    public static ModbusReadTraceResult ToReadTrace(ModbusPduTraceResult trace, byte slaveId) => new(trace.RequestFrame, trace.ResponseFrame, trace.Response is { } response ? new ModbusReadResponse(slaveId, response.FunctionCode, response.Values, response.ExceptionCode) : null, trace.FailureKind, trace.FailureMessage);
    /// <summary>
    /// Address and value come from the caller, not from the reply, so they reflect what was
    /// requested.
    /// </summary>
    public static ModbusWriteTraceResult ToWriteTrace(ModbusPduTraceResult trace, byte slaveId, ushort address, ushort value) => new(trace.RequestFrame, trace.ResponseFrame, trace.Response is { } response ? new ModbusWriteResponse(slaveId, response.FunctionCode, address, value, response.ExceptionCode) : null, trace.FailureKind, trace.FailureMessage);

    /// <summary>
    /// Big-endian: data[offset] is the high byte.
    /// </summary>
    private static ushort Word(byte[] data, int offset) => (ushort)((data[offset] << 8) | data[offset + 1]);
    /// <summary>
    /// count is a byte count, halved to get words; an odd trailing byte is ignored.
    /// </summary>
    private static ushort[] Words(byte[] data, int offset, int count) => Enumerable.Range(0, count / 2).Select(i => Word(data, offset + i * 2)).ToArray();
    /// <summary>
    /// One line per value, numbered from the start address; address 100 and value 255 give "100:
    /// 255 (0x00FF)".
    /// </summary>
    private static string FormatValues(ushort[] values, int address) => string.Join(Environment.NewLine, values.Select((value, i) => $"{address + i}: {value} (0x{value:X4})"));
    private static void Size(byte[] pdu, int length) => Require(pdu.Length == length, $"PDU长度必须为{length}字节，实际{pdu.Length}。");
    private static void ByteCount(byte[] pdu) => Require(pdu.Length >= 2 && pdu[1] == pdu.Length - 2, "响应字节数不匹配。");
    private static void Range(byte[] pdu, int addressOffset, int quantityOffset, int maximum)
    {
        ushort quantity = Word(pdu, quantityOffset); Require(quantity is >= 1 && quantity <= maximum, $"数量必须在1~{maximum}之间。");
        // The sum is computed as int, so address 65535 with quantity 1 reaches exactly 65536 and
        // passes, while quantity 2 fails.
        Require(Word(pdu, addressOffset) + quantity <= 65536, "地址范围超过65535。");
    }

    private static void ValidateEncapsulate(byte[] pdu)
    {
        Require(pdu.Length >= 3, "封装接口请求过短。"); byte mei = pdu[1]; Require(mei is 0x0D or 0x0E, "标准MEI类型为0D(CANopen)或0E(设备标识)。");
        if (mei == 0x0E)
        {
            // A device-identification request is exactly MEI, read code and object id. Read codes
            // 3 and 4 may ask for any object outside the reserved 07 to 7F.
            Size(pdu, 4); byte level = pdu[2]; Require(level is >= 0x01 and <= 0x04, "设备标识访问级别必须为01~04。"); Require(pdu[3] <= 0x06 || pdu[3] >= 0x80, "设备标识对象07~7F保留。"); Require(!(level == 0x01 && pdu[3] > 0x02), "基本设备标识只允许对象00~02。"); Require(!(level == 0x02 && pdu[3] > 0x06), "常规设备标识只允许对象00~06。");
        }
    }

    /// <summary>
    /// Sub-function 0 (echo) may carry any whole number of data words; every other accepted
    /// sub-function needs exactly one data word.
    /// </summary>
    private static void ValidateDiagnostic(byte[] pdu)
    {
        Require(pdu.Length >= 5 && pdu.Length % 2 == 1, "诊断需要子功能(2字节)和数据(2字节或回送多字)。");
        ushort sub = Word(pdu, 1);
        Require(sub <= 4 || (sub is >= 0x0A and <= 0x12) || sub == 0x14, "未定义的诊断子功能。");
        if (sub != 0) Size(pdu, 5);
        if (sub == 0x0001) { Require(Word(pdu, 3) is 0 or 0xFF00, "重启选项只能为0000或FF00。"); return; }
        // Only the low byte is checked here; the high byte is free.
        if (sub == 0x0003) { Require(pdu[4] == 0, "ASCII分隔符需要低字节为00。"); return; }
        if (sub == 0) return;
        Require(Word(pdu, 3) == 0, "此诊断子功能的数据必须为0000。");
    }

    private static void CheckPadding(byte lastByte, int bitCount)
    {
        // Unused high bits of the last packed byte must be zero. For 10 bits, 10 % 8 = 2, so
        // lastByte >> 2 must be 0.
        if (bitCount % 8 != 0) Require(lastByte >> (bitCount % 8) == 0, "位数据末字节的未使用高位必须为0。");
    }
    private static void Require(bool condition, string message) { if (!condition) throw new ModbusProtocolException(message); }
    /// <summary>
    /// Codes without an entry here are described as device-defined.
    /// </summary>
    private static string ExceptionName(byte code) => code switch
    {
        0x01 => "非法功能", 0x02 => "非法数据地址", 0x03 => "非法数据值", 0x04 => "服务器设备故障", 0x05 => "确认（正在处理）", 0x06 => "服务器设备忙", 0x08 => "存储奇偶校验错误", 0x0A => "网关路径不可用", 0x0B => "网关目标设备未响应", _ => "设备定义的异常"
    };
}

/// <summary>
/// Code is the function byte, and Example and Help are shown to the user when building a request.
/// </summary>
internal sealed record ModbusFunction(byte Code, string Label, string Example, string Help, bool SerialOnly = false);

/// <summary>
/// Values holds the decoded registers or bits of a read; other functions leave it empty.
/// </summary>
internal sealed record ModbusPduResponse(byte FunctionCode, byte[] Data, ushort[] Values, byte? ExceptionCode, string Description)
{
    /// <summary>
    /// An exception reply is the only case that sets ExceptionCode, so null means the device
    /// accepted the request.
    /// </summary>
    public bool IsSuccess => ExceptionCode is null;
}

/// <summary>
/// Raised by Require for every protocol rule violation in ModbusProtocol.
/// </summary>
internal sealed class ModbusProtocolException(string message) : Exception(message);
