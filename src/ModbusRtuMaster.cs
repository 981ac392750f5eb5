/*
 * Sends one Modbus request PDU to a serial slave as an RTU frame and collects the reply, returning
 * the sent frame, the received bytes, a parsed response and a failure kind with a message. The
 * read and write helpers build PDUs and hand them to ExecutePduAsync. ExecutePduAsync serialises
 * access through a one-slot semaphore and opens the port again whenever the settings differ. It
 * then waits out the inter-frame silence measured from the previous exchange and polls the port
 * until the reply is complete, times out or is cancelled. Each exchange that reaches the wire
 * stamps _lastActivity, which paces the next one.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WpfApp1;

internal sealed class ModbusRtuMaster : IDisposable
{
    /// <summary>
    /// Owned by this instance; null before the first exchange and after ClosePort.
    /// </summary>
    private SerialPort? _serialPort;
    /// <summary>
    /// Compared by record value equality in EnsurePortConfigured, so any changed setting forces the
    /// port to be reopened.
    /// </summary>
    private SerialConnectionSettings _activeSettings = null!;
    /// <summary>
    /// Allows one exchange on the line at a time; ExecutePduAsync and CloseAsync both take it.
    /// </summary>
    private readonly SemaphoreSlim _serialLock = new(1, 1);
    /// <summary>
    /// Stopwatch timestamp of the end of the last exchange; 0 means none yet, so the first request
    /// skips the silence wait.
    /// </summary>
    private long _lastActivity;

    public async Task<ModbusPduTraceResult> ExecutePduAsync(
    SerialConnectionSettings settings,
    byte slaveId,
    byte[] pdu,
    bool swapCrcBytes,
    CancellationToken cancellationToken)
    {
        ModbusProtocol.ValidateRequest(pdu);
        // Address 0 is the broadcast address, so it is refused along with values above 247.
        if (slaveId is < 1 or > 247)
        {
            throw new ArgumentOutOfRangeException(
                nameof(slaveId),
                "RTU从站ID必须在1~247之间；探测和测试不发送广播。");
        }

        // The lock is tried in 20 ms slices so a cancellation is noticed while another exchange
        // holds the line; cancelling here returns empty frames without ever taking the lock.
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Cancelled(Array.Empty<byte>(), Array.Empty<byte>());
            }

            if (await _serialLock.WaitAsync(20).ConfigureAwait(false))
            {
                break;
            }
        }

        try
        {
            // Blocking port calls and Thread.Sleep run on a pool thread; the lock stays held until
            // this task finishes or throws.
            return await Task.Run(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return Cancelled(Array.Empty<byte>(), Array.Empty<byte>());
                }

                // A failure to open the port propagates to the caller; the outer finally still
                // releases the lock.
                EnsurePortConfigured(settings);
                SerialPort port = _serialPort ?? throw new InvalidOperationException("Serial port is not available.");

                // RTU 帧间静默时间 (3.5 * 字符时间)
                double charTimeMs = (1 + settings.DataBits + (settings.Parity != Parity.None ? 1 : 0) + (settings.StopBits == StopBits.Two ? 2 : (settings.StopBits == StopBits.OnePointFive ? 1.5 : 1))) * 1000.0 / settings.BaudRate;
                // 波特率 > 19200 时固定为 1.75ms，否则为 3.5 个字符时间
                double silentTimeMs = settings.BaudRate > 19200 ? 1.75 : (charTimeMs * 3.5);

                // Worked gap: at 9600 baud with 8 data bits, no parity and one stop bit, a
                // character is 10 bits, about 1.04 ms, so the wait is about 3.65 ms; above 19200
                // baud it is fixed at 1.75 ms.
                while (_lastActivity != 0 && Stopwatch.GetElapsedTime(_lastActivity).TotalMilliseconds < silentTimeMs)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return Cancelled(Array.Empty<byte>(), Array.Empty<byte>());
                    }

                    Thread.Sleep(1); // 防止死循环占满CPU，用 1ms 小睡眠
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return Cancelled(Array.Empty<byte>(), Array.Empty<byte>());
                }

                byte[] requestFrame = ModbusProtocol.WrapRtu(slaveId, pdu, swapCrcBytes);
                var responseBytes = new List<byte>();
                // Drops any bytes left over from an earlier exchange, so a late reply is not
                // mistaken for this one.
                port.DiscardInBuffer();
                port.Write(requestFrame, 0, requestFrame.Length);
                // The reply timeout is counted from after the write, not from the start of the
                // call.
                var stopwatch = Stopwatch.StartNew();
                double lastResponseByteMs = 0;
                var rawReadBuffer = new byte[256];
                try
                {
                    while (stopwatch.ElapsedMilliseconds < settings.TimeoutMilliseconds)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return Cancelled(requestFrame, responseBytes.ToArray());
                        }

                        int bytesToRead = port.BytesToRead;
                        if (bytesToRead > 0)
                        {
                            int count = port.Read(rawReadBuffer, 0, Math.Min(bytesToRead, rawReadBuffer.Length));
                            responseBytes.AddRange(rawReadBuffer.AsSpan(0, count).ToArray());
                            // The time the most recent bytes arrived; the idle check below
                            // measures silence from it.
                            lastResponseByteMs = stopwatch.Elapsed.TotalMilliseconds;

                            int? responseLength = ModbusProtocol.GetRtuResponseLength(responseBytes);
                            // A reply that has already grown past 256 bytes, or whose expected
                            // length is over 256, is reported as a protocol error right away.
                            if (responseBytes.Count > 256)
                            {
                                return new ModbusPduTraceResult(
                                    requestFrame,
                                    responseBytes.ToArray(),
                                    null,
                                    ModbusReadFailureKind.ProtocolError,
                                    "RTU响应超过256字节。");
                            }

                            if (responseLength is > 256)
                            {
                                return new ModbusPduTraceResult(
                                    requestFrame,
                                    responseBytes.ToArray(),
                                    null,
                                    ModbusReadFailureKind.ProtocolError,
                                    "RTU响应超过256字节。");
                            }

                            // Reading stops once the expected length is reached; any bytes in the
                            // same chunk beyond it stay in the frame.
                            if (responseLength is { } expectedResponseLength && responseBytes.Count >= expectedResponseLength)
                            {
                                break;
                            }

                            // For function 8 the reply is treated as complete once it carries
                            // function byte 8 and is at least as long as the request frame.
                            if (pdu[0] == 8
                                && responseBytes.Count >= 2
                                && responseBytes[1] == 8
                                && responseBytes.Count >= requestFrame.Length)
                            {
                                break;
                            }

                            // Skips the sleep so bytes still waiting in the buffer are drained at
                            // once.
                            continue;
                        }

                        // With at least 2 bytes, no computable length and any function but 8, the
                        // reply is taken as finished once the line has been quiet for the larger
                        // of 5 ms and the silent gap; at both 9600 and 115200 baud that is 5 ms.
                        if (responseBytes.Count >= 2 &&
                            ModbusProtocol.GetRtuResponseLength(responseBytes) is null &&
                            pdu[0] != 8 &&
                            stopwatch.Elapsed.TotalMilliseconds - lastResponseByteMs >= Math.Max(5, silentTimeMs))
                        {
                            break;
                        }

                        Thread.Sleep(1);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return Cancelled(requestFrame, responseBytes.ToArray());
                    }

                    // Bytes that arrived but fell short when the timeout hit are not reported
                    // here; they go on to UnwrapRtu and ParseResponse like a full frame.
                    if (responseBytes.Count == 0)
                    {
                        return new ModbusPduTraceResult(
                            requestFrame,
                            [],
                            null,
                            ModbusReadFailureKind.NoResponse,
                            "等待响应超时；未收到任何数据。");
                    }

                    var responseFrame = responseBytes.ToArray();
                    var responsePdu = ModbusProtocol.UnwrapRtu(responseFrame, slaveId, swapCrcBytes);
                    var response = ModbusProtocol.ParseResponse(pdu, responsePdu);
                    return new ModbusPduTraceResult(requestFrame, responseFrame, response, ModbusReadFailureKind.None, null);
                }
                catch (ModbusProtocolException exception)
                {
                    // Only ModbusProtocolException becomes a result; other exceptions from the
                    // port propagate after the finally block stamps the activity time.
                    return new ModbusPduTraceResult(
                        requestFrame,
                        responseBytes.ToArray(),
                        null,
                        ModbusReadFailureKind.ProtocolError,
                        exception.Message);
                }
                finally
                {
                    // Runs after every path that wrote a frame, including cancellation and errors,
                    // so the next request always waits the gap after anything sent.
                    _lastActivity = Stopwatch.GetTimestamp();
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Released only after the pool-thread work has returned or thrown.
            _serialLock.Release();
        }
    }

    /// <summary>
    /// An empty request means nothing was sent; otherwise the message warns that the device may
    /// already have acted.
    /// </summary>
    private static ModbusPduTraceResult Cancelled(byte[] request, byte[] response) =>
        new(
            request,
            response,
            null,
            ModbusReadFailureKind.Cancelled,
            request.Length == 0 ? "操作已停止，未发送请求。" : "已停止等待响应；已发送的设备操作无法撤销。");

/// <summary>
/// Any function code passes through to BuildReadPdu; the raw trace is then converted with the slave
/// ID for the read result.
/// </summary>
public async Task<ModbusReadTraceResult> ReadRegistersWithTraceAsync(
        SerialConnectionSettings settings,
        byte slaveId,
        ushort registerAddress,
        ushort quantity,
        byte functionCode,
        bool swapCrcBytes,
        CancellationToken cancellationToken)
    {
        var pduTrace = await ExecutePduAsync(settings, slaveId, ModbusProtocol.BuildReadPdu(functionCode, registerAddress, quantity), swapCrcBytes, cancellationToken).ConfigureAwait(false);
        return ModbusProtocol.ToReadTrace(pduTrace, slaveId);
    }

    public async Task<ModbusWriteTraceResult> WriteSingleRegisterWithTraceAsync(
        SerialConnectionSettings settings,
        byte slaveId,
        ushort registerAddress,
        ushort value,
        bool swapCrcBytes,
        CancellationToken cancellationToken)
    {
        // Function 6 with big-endian address and value; for example, address 0x0102 and value 500
        // (0x01F4) give 06 01 02 01 F4.
        byte[] pdu =
        [
            6,
            (byte)(registerAddress >> 8),
            (byte)registerAddress,
            (byte)(value >> 8),
            (byte)value
        ];
        var pduTrace = await ExecutePduAsync(settings, slaveId, pdu, swapCrcBytes, cancellationToken).ConfigureAwait(false);
        return ModbusProtocol.ToWriteTrace(pduTrace, slaveId, registerAddress, value);
    }

    /// <summary>
    /// Waits without timeout or cancellation for any running exchange to finish before closing.
    /// </summary>
    public async Task CloseAsync()
    {
        await _serialLock.WaitAsync().ConfigureAwait(false);
        try
        {
            ClosePort();
        }
        finally
        {
            _serialLock.Release();
        }
    }

    /// <summary>
    /// Closes without taking the lock, then disposes the semaphore.
    /// </summary>
    public void Dispose()
    {
        ClosePort();
        _serialLock.Dispose();
    }

    /// <summary>
    /// Reuses the open port only when the record equals the last one field by field; changing even
    /// the timeout reopens it.
    /// </summary>
    private void EnsurePortConfigured(SerialConnectionSettings settings)
    {
        if (_serialPort?.IsOpen == true && _activeSettings == settings)
        {
            return;
        }

        ClosePort();
        var candidate = new SerialPort(settings.PortName)
        {
            BaudRate = settings.BaudRate,
            Parity = settings.Parity,
            DataBits = settings.DataBits,
            StopBits = settings.StopBits,
            Handshake = Handshake.None,
            ParityReplace = 0,
            ReadTimeout = settings.TimeoutMilliseconds,
            WriteTimeout = settings.TimeoutMilliseconds,
            DtrEnable = false,
            RtsEnable = true
        };

        // On a failed open the candidate is disposed and the fields stay cleared by ClosePort, so
        // the next call tries to open again.
        try
        {
            candidate.Open();
        }
        catch
        {
            candidate.Dispose();
            throw;
        }

        _serialPort = candidate;
        _activeSettings = settings;
    }

    /// <summary>
    /// Clearing _activeSettings alongside the port guarantees the next EnsurePortConfigured opens a
    /// fresh port.
    /// </summary>
    private void ClosePort()
    {
        SerialPort? serialPort = _serialPort;
        _serialPort = null;
        _activeSettings = null!;

        if (serialPort is null)
        {
            return;
        }

        serialPort.Dispose();
    }
}

internal sealed record ModbusReadResponse(
    byte SlaveId,
    byte FunctionCode,
    ushort[] Values,
    byte? ExceptionCode)
{
    /// <summary>
    /// Reflects only the exception code; transport failures are carried in the trace's FailureKind.
    /// </summary>
    public bool IsSuccess => ExceptionCode is null;
}

internal sealed record ModbusReadTraceResult(
    byte[] RequestFrame,
    byte[] ResponseFrame,
    ModbusReadResponse? Response,
    ModbusReadFailureKind FailureKind,
    string? FailureMessage);

/// <summary>
/// TimeoutMilliseconds sets the port's read and write timeouts and also bounds the reply wait in
/// ExecutePduAsync.
/// </summary>
internal sealed record SerialConnectionSettings(
    string PortName,
    int BaudRate,
    Parity Parity,
    int DataBits,
    StopBits StopBits,
    int TimeoutMilliseconds);

internal sealed record ModbusWriteResponse(
    byte SlaveId,
    byte FunctionCode,
    ushort Address,
    ushort Value,
    byte? ExceptionCode)
{
    public bool IsSuccess => ExceptionCode is null;
}

internal sealed record ModbusWriteTraceResult(
    byte[] RequestFrame,
    byte[] ResponseFrame,
    ModbusWriteResponse? Response,
    ModbusReadFailureKind FailureKind,
    string? FailureMessage);

/// <summary>
/// The serial twin of TcpChannel: one settings snapshot and CRC order passed with every call to
/// the shared RTU master.
/// </summary>
internal sealed class RtuChannel : IModbusChannel
{
    private readonly ModbusRtuMaster _master;
    private readonly bool _swapCrcBytes;

    public RtuChannel(SerialConnectionSettings settings, ModbusRtuMaster master, bool swapCrcBytes)
    {
        Settings = settings;
        _master = master;
        _swapCrcBytes = swapCrcBytes;
    }

    public SerialConnectionSettings Settings { get; }

    public Task<ModbusReadTraceResult> ReadRegistersAsync(
        byte slaveId,
        ushort registerAddress,
        ushort quantity,
        byte functionCode,
        CancellationToken cancellationToken = default)
        => _master.ReadRegistersWithTraceAsync(Settings, slaveId, registerAddress, quantity, functionCode, _swapCrcBytes, cancellationToken);

    public Task<ModbusWriteTraceResult> WriteSingleRegisterAsync(
        byte slaveId,
        ushort registerAddress,
        ushort value,
        CancellationToken cancellationToken = default)
        => _master.WriteSingleRegisterWithTraceAsync(Settings, slaveId, registerAddress, value, _swapCrcBytes, cancellationToken);

    public Task<ModbusPduTraceResult> ExecutePduAsync(
        byte slaveId,
        byte[] requestPdu,
        CancellationToken cancellationToken = default)
        => _master.ExecutePduAsync(Settings, slaveId, requestPdu, _swapCrcBytes, cancellationToken);

    public Task CloseAsync() => _master.CloseAsync();
}
