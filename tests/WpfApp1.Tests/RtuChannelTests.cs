using System.Diagnostics;
using System.IO.Ports;

namespace WpfApp1.Tests;

/// <summary>
/// RTU jobs through RtuChannel onto ModbusRtuMaster and the real SerialPort, over a socat pty pair
/// whose far end the slave stand-in serves with units 1 and 7 and registers 0..99. Needs socat and
/// the ioctl shim of stubs/serial preloaded.
/// </summary>
public sealed class RtuChannelTests : IClassFixture<RtuChannelTests.Line>, IDisposable
{
    public sealed class Line : IDisposable
    {
        /// <summary>
        /// Holds both pty links and is deleted with them in Dispose.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("rtu").FullName;
        private readonly Process _socat;

        public Line()
        {
            MasterEnd = Path.Combine(_folder, "master");
            var slaveEnd = Path.Combine(_folder, "slave");
            // raw,echo=0 stops each pty from altering or echoing binary frames, and link= gives
            // each pty a fixed path in the folder.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={MasterEnd} pty,raw,echo=0,link={slaveEnd}");
            // socat creates the links asynchronously, so this polls every 10 ms, and 500 tries cap
            // the wait at about 5 seconds.
            for (int wait = 0; !(File.Exists(MasterEnd) && File.Exists(slaveEnd)); wait++)
            {
                if (wait == 500) throw new InvalidOperationException("socat made no pty pair.");
                Thread.Sleep(10);
            }

            Slave = new SlaveProcess($"--rtu {slaveEnd} --ids 1,7 --start 0 --count 100");
        }

        internal string MasterEnd { get; }
        internal SlaveProcess Slave { get; }

        public void Dispose()
        {
            Slave.Dispose();
            _socat.Kill();
            _socat.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    // Generous, as the first exchange of a run pays for JIT in both processes.
    private const int Timeout = 2000;
    /// <summary>
    /// xUnit builds a new instance per test, so each test has its own master, disposed in Dispose.
    /// </summary>
    private readonly ModbusRtuMaster _master = new();
    private readonly RtuChannel _channel;

    public RtuChannelTests(Line line) =>
        _channel = new RtuChannel(new SerialConnectionSettings(line.MasterEnd, 9600, Parity.None, 8, StopBits.One, Timeout), _master, false);

    public void Dispose() => _master.Dispose();

    [Fact]
    public async Task ReadsSeveralRegisters()
    {
        var trace = await _channel.ReadRegistersAsync(7, 10, 3, 3);

        Assert.Equal(ModbusReadFailureKind.None, trace.FailureKind);
        Assert.Equal([10, 11, 12], trace.Response!.Values);
        // Unit 07, function 03, start 000A, count 0003, then two CRC bytes.
        Assert.Equal(ModbusProtocol.ParseHex("07 03 00 0A 00 03 25 AF"), trace.RequestFrame);
    }

    [Fact]
    public async Task WriteIsReadBack()
    {
        var write = await _channel.WriteSingleRegisterAsync(1, 30, 0x1234);
        var read = await _channel.ReadRegistersAsync(1, 30, 1, 4);

        Assert.True(write.Response!.IsSuccess);
        Assert.Equal([0x1234], read.Response!.Values);
    }

    [Fact]
    public async Task RawPduAndExceptionReply()
    {
        // Function 02 from address 1 with count 3 returns one value per bit. Function 04 at 0x64,
        // which is 100, lies just past registers 0..99.
        var inputs = await _channel.ExecutePduAsync(7, ModbusProtocol.ParseHex("02 00 01 00 03"));
        var outside = await _channel.ExecutePduAsync(7, ModbusProtocol.ParseHex("04 00 64 00 01"));

        Assert.Equal([1, 0, 1], inputs.Response.Values);
        Assert.Equal((byte)0x02, outside.Response.ExceptionCode);
        // Exception code 2 means illegal data address. The five bytes are unit, function with its
        // high bit set, code and two CRC bytes.
        Assert.Equal(5, outside.ResponseFrame.Length);
    }

    [Fact]
    public async Task SilentIdGivesNoResponse()
    {
        // Unit 9 is not served, so this read waits out the timeout. The follow-up read on unit 1
        // shows the channel still works afterwards.
        var trace = await _channel.ReadRegistersAsync(9, 0, 1, 3);

        Assert.Equal(ModbusReadFailureKind.NoResponse, trace.FailureKind);
        Assert.Empty(trace.ResponseFrame);
        Assert.Equal(ModbusReadFailureKind.None, (await _channel.ReadRegistersAsync(1, 0, 1, 3)).FailureKind);
    }

    [Fact]
    public async Task MissingPortThrows()
    {
        var channel = new RtuChannel(_channel.Settings with { PortName = "/tmp/no-such-serial-port" }, _master, false);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => channel.ReadRegistersAsync(1, 0, 1, 3));
    }

    /// <summary>
    /// 0 is the broadcast address and 248 lies above the unit range 1..247.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(248)]
    public async Task BroadcastAndOutOfRangeIdsAreRefused(byte slaveId)
    {
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _channel.ReadRegistersAsync(slaveId, 0, 1, 3));
    }

    [Fact]
    public async Task CancelBeforeAndDuringExchange()
    {
        // With a token already cancelled, the result is Cancelled and the request frame is empty.
        var before = await _channel.ReadRegistersAsync(1, 0, 1, 3, new CancellationToken(true));
        using var cts = new CancellationTokenSource(100);
        // The 100 ms token fires while the channel waits on silent unit 9, long before the 2000 ms
        // timeout, so the frame has already been sent.
        var during = await _channel.ReadRegistersAsync(9, 0, 1, 3, cts.Token);

        Assert.Equal(ModbusReadFailureKind.Cancelled, before.FailureKind);
        Assert.Empty(before.RequestFrame);
        Assert.Equal(ModbusReadFailureKind.Cancelled, during.FailureKind);
        Assert.NotEmpty(during.RequestFrame);
    }
}
