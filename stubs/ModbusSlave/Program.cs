/*
 * Stand-in for the slave device, which these machines lack: a small Modbus slave that answers
 * Modbus TCP (MBAP) on 127.0.0.1 and Modbus RTU on a serial path such as one end of a socat pty
 * pair. It holds a register range in memory, each register starting at its own address as value,
 * and answers reads 01-04 (a bit is the register's lowest bit), write 06 (stores and echoes),
 * exception 02 outside the range, 03 for a request of the wrong length and 01 for any other
 * function. Unit ids it was not given get no answer, and an RTU frame with a bad CRC is dropped.
 *
 *   ModbusSlave [--tcp PORT] [--rtu PATH] [--ids 1,7] [--start 0] [--count 100]
 *
 * --tcp 0 picks a free port. It prints "tcp PORT" for the port it listens on, then "ready".
 */
using System.Net;
using System.Net.Sockets;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

var ids = options.GetValueOrDefault("--ids", "1").Split(',').Select(byte.Parse).ToHashSet();
int start = int.Parse(options.GetValueOrDefault("--start", "0"));
var registers = Enumerable.Range(start, int.Parse(options.GetValueOrDefault("--count", "100"))).Select(a => (ushort)a).ToArray();
var gate = new object();

if (options.TryGetValue("--tcp", out var tcpPort))
{
    var listener = new TcpListener(IPAddress.Loopback, int.Parse(tcpPort));
    listener.Start();
    Console.WriteLine($"tcp {((IPEndPoint)listener.LocalEndpoint).Port}");
    _ = Task.Run(async () =>
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeTcp(client));
        }
    });
}

if (options.TryGetValue("--rtu", out var rtuPath))
{
    var line = new FileStream(rtuPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
    _ = Task.Run(() => ServeRtu(line));
}

Console.WriteLine("ready");
Thread.Sleep(Timeout.Infinite);

// MBAP: transaction id (2), protocol 0 (2), length of unit id and PDU (2), unit id (1), PDU.
async Task ServeTcp(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var header = new byte[7];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var pdu = new byte[((header[4] << 8) | header[5]) - 1];
            await stream.ReadExactlyAsync(pdu);
            if (!ids.Contains(header[6]))
            {
                continue;
            }

            var reply = Answer(pdu);
            header[4] = (byte)((reply.Length + 1) >> 8);
            header[5] = (byte)(reply.Length + 1);
            await stream.WriteAsync(header.Concat(reply).ToArray());
        }
    }
    catch (EndOfStreamException)
    {
    }
    catch (IOException)
    {
    }
}

// An RTU frame ends when the line has been quiet for 20 ms.
void ServeRtu(FileStream line)
{
    var frame = new List<byte>();
    long lastByte = 0;
    _ = Task.Run(() =>
    {
        var buffer = new byte[256];
        while (true)
        {
            int count = line.Read(buffer, 0, buffer.Length);
            lock (frame)
            {
                frame.AddRange(buffer.Take(count));
                lastByte = Environment.TickCount64;
            }
        }
    });

    while (true)
    {
        Thread.Sleep(2);
        byte[] request;
        lock (frame)
        {
            if (frame.Count == 0 || Environment.TickCount64 - lastByte < 20)
            {
                continue;
            }

            request = frame.ToArray();
            frame.Clear();
        }

        if (request.Length < 4 || !ids.Contains(request[0]) || Crc(request.AsSpan(0, request.Length - 2)) != (request[^2] | (request[^1] << 8)))
        {
            continue;
        }

        var reply = new[] { request[0] }.Concat(Answer(request[1..^2])).ToList();
        ushort crc = Crc(reply.ToArray());
        reply.Add((byte)crc);
        reply.Add((byte)(crc >> 8));
        line.Write(reply.ToArray());
        line.Flush();
    }
}

byte[] Answer(byte[] pdu)
{
    byte function = pdu[0];
    if (function is < 1 or > 6 or 5)
    {
        return [(byte)(function | 0x80), 1];
    }

    if (pdu.Length != 5)
    {
        return [(byte)(function | 0x80), 3];
    }

    int address = (pdu[1] << 8) | pdu[2];
    int word = (pdu[3] << 8) | pdu[4];
    int quantity = function == 6 ? 1 : word;
    if (address < start || address + quantity > start + registers.Length)
    {
        return [(byte)(function | 0x80), 2];
    }

    lock (gate)
    {
        var values = registers.Skip(address - start).Take(quantity).ToArray();
        switch (function)
        {
            case 6:
                registers[address - start] = (ushort)word;
                return pdu;
            case 1 or 2:
                var bits = new byte[(quantity + 7) / 8];
                for (int i = 0; i < quantity; i++)
                {
                    bits[i / 8] |= (byte)((values[i] & 1) << (i % 8));
                }

                return [function, (byte)bits.Length, .. bits];
            default:
                return [function, (byte)(quantity * 2), .. values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })];
        }
    }
}

static ushort Crc(ReadOnlySpan<byte> data)
{
    ushort crc = 0xFFFF;
    foreach (byte b in data)
    {
        crc ^= b;
        for (int bit = 0; bit < 8; bit++)
        {
            crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
    }

    return crc;
}
