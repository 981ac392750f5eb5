/*
 * Defines the RTU/TCP mode switch, the TCP endpoint settings and a channel that connects a shared
 * TCP master to IModbusChannel. The channel holds one settings snapshot and passes it with every
 * call, so each read, write and raw PDU request uses the host, port and timeout that were current
 * when the channel was built.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace WpfApp1;

internal enum ConnectionMode { Rtu, Tcp }

/// <summary>
/// The window checks the port as 1..65535 and the timeout as 50..10000 ms before creating this.
/// </summary>
internal sealed record TcpConnectionSettings(string Host, int Port, int TimeoutMilliseconds);

internal sealed class TcpChannel : IModbusChannel
{
    private readonly ModbusTcpMaster _master;

    public TcpChannel(TcpConnectionSettings settings, ModbusTcpMaster master)
    {
        Settings = settings;
        _master = master;
    }

    public TcpConnectionSettings Settings { get; }

    public Task<ModbusReadTraceResult> ReadRegistersAsync(
        byte slaveId,
        ushort startAddress,
        ushort quantity,
        byte functionCode,
        CancellationToken cancellationToken = default)
        => _master.ReadRegistersAsync(Settings, slaveId, startAddress, quantity, functionCode, cancellationToken);

    public Task<ModbusWriteTraceResult> WriteSingleRegisterAsync(
        byte slaveId,
        ushort registerAddress,
        ushort value,
        CancellationToken cancellationToken = default)
        => _master.WriteSingleRegisterAsync(Settings, slaveId, registerAddress, value, cancellationToken);

    public Task<ModbusPduTraceResult> ExecutePduAsync(
        byte slaveId,
        byte[] requestPdu,
        CancellationToken cancellationToken = default)
        => _master.ExecutePduAsync(Settings, slaveId, requestPdu, cancellationToken);

    public Task CloseAsync() => _master.CloseAsync();
}
