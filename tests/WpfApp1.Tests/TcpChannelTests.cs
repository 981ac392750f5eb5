using System.Net.Sockets;

namespace WpfApp1.Tests;

/// <summary>
/// TCP jobs through TcpChannel onto ModbusTcpMaster, as the window joins them, against the slave
/// stand-in with units 1 and 7 and registers 0..99.
/// </summary>
public sealed class TcpChannelTests : IClassFixture<TcpChannelTests.Slave>, IDisposable
{
    public sealed class Slave : IDisposable
    {
        internal SlaveProcess Process { get; } = new("--tcp 0 --ids 1,7 --start 0 --count 100");
        public void Dispose() => Process.Dispose();
    }

    // Generous, as the first exchange of a run pays for JIT in both processes.
    private const int Timeout = 2000;
    private readonly ModbusTcpMaster _master = new();
    private readonly TcpChannel _channel;

    public TcpChannelTests(Slave slave) =>
        _channel = new TcpChannel(new TcpConnectionSettings("127.0.0.1", slave.Process.TcpPort, Timeout), _master);

    public void Dispose() => _master.Dispose();

    [Fact]
    public async Task ReadsSeveralRegisters()
    {
        var trace = await _channel.ReadRegistersAsync(7, 10, 3, 3);

        Assert.Equal(ModbusReadFailureKind.None, trace.FailureKind);
        Assert.Equal([10, 11, 12], trace.Response!.Values);
        // Skipping the two transaction id bytes leaves the MBAP header (protocol id 0, length 6,
        // unit 7), followed by function 3, address 10 and count 3.
        Assert.Equal(new byte[] { 0, 0, 0, 6, 7, 3, 0, 10, 0, 3 }, trace.RequestFrame[2..]);
    }

    [Fact]
    public async Task WriteIsReadBack()
    {
        var write = await _channel.WriteSingleRegisterAsync(1, 20, 0xBEEF);
        var read = await _channel.ReadRegistersAsync(1, 20, 1, 3);

        Assert.True(write.Response!.IsSuccess);
        Assert.Equal([0xBEEF], read.Response!.Values);
    }

    [Fact]
    public async Task RawPduAndExceptionReply()
    {
        // Coils 0..3 are expected as 0,1,0,1. Two registers from 0x63, which is 99, run past the
        // last register. Function 05 gets exception 1, illegal function.
        var coils = await _channel.ExecutePduAsync(1, ModbusProtocol.ParseHex("01 00 00 00 04"));
        var outside = await _channel.ExecutePduAsync(1, ModbusProtocol.ParseHex("03 00 63 00 02"));
        var unknown = await _channel.ExecutePduAsync(1, ModbusProtocol.ParseHex("05 00 00 FF 00"));

        Assert.Equal([0, 1, 0, 1], coils.Response.Values);
        Assert.Equal((byte)0x02, outside.Response.ExceptionCode);
        Assert.False(outside.Response.IsSuccess);
        Assert.Equal((byte)0x01, unknown.Response.ExceptionCode);
    }

    [Fact]
    public async Task SilentUnitGivesNoResponseWithinTimeoutAndLinkRecovers()
    {
        var started = DateTime.UtcNow;
        // Unit 9 is not served, so only the timeout ends this read.
        var trace = await _channel.ReadRegistersAsync(9, 0, 1, 3);

        Assert.Equal(ModbusReadFailureKind.NoResponse, trace.FailureKind);
        Assert.Empty(trace.ResponseFrame);
        // The lower bound shows that NoResponse comes from waiting out the 2000 ms timeout and not
        // from an early failure. The upper bound allows a second of slack.
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromMilliseconds(Timeout - 100), TimeSpan.FromMilliseconds(Timeout + 1000));
        // A read on a served unit must succeed next, so a timeout leaves the link usable.
        Assert.Equal(ModbusReadFailureKind.None, (await _channel.ReadRegistersAsync(1, 0, 1, 3)).FailureKind);
    }

    [Fact]
    public async Task RefusedConnectionThrows()
    {
        // Binding port 0 and then stopping the listener leaves a loopback port with nothing
        // listening, so the connect is refused.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var channel = new TcpChannel(new TcpConnectionSettings("127.0.0.1", closedPort, Timeout), _master);

        await Assert.ThrowsAsync<SocketException>(() => channel.ReadRegistersAsync(1, 0, 1, 3));
    }

    [Fact]
    public async Task CancelBeforeAndDuringExchange()
    {
        // With a token already cancelled, the result is Cancelled and the request frame is empty.
        var before = await _channel.ReadRegistersAsync(1, 0, 1, 3, new CancellationToken(true));
        using var cts = new CancellationTokenSource(100);
        // The 100 ms token cancels the wait on silent unit 9 long before the timeout, after the
        // request went out, so its frame is not empty.
        var during = await _channel.ReadRegistersAsync(9, 0, 1, 3, cts.Token);

        Assert.Equal(ModbusReadFailureKind.Cancelled, before.FailureKind);
        Assert.Empty(before.RequestFrame);
        Assert.Equal(ModbusReadFailureKind.Cancelled, during.FailureKind);
        Assert.NotEmpty(during.RequestFrame);
    }
}
