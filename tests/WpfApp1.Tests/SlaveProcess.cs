using System.Diagnostics;

namespace WpfApp1.Tests;

/// <summary>
/// Runs the slave stand-in of stubs/ModbusSlave with the given arguments until disposed, and reads
/// the TCP port it prints.
/// </summary>
internal sealed class SlaveProcess : IDisposable
{
    private readonly Process _process;

    public SlaveProcess(string arguments)
    {
        var slave = Path.Combine(AppContext.BaseDirectory, "ModbusSlave.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{slave}\" {arguments}") { RedirectStandardOutput = true })!;
        for (var line = _process.StandardOutput.ReadLine(); line != "ready"; line = _process.StandardOutput.ReadLine())
        {
            if (line is null) throw new InvalidOperationException("The slave stand-in ended before it was ready.");
            if (line.StartsWith("tcp ")) TcpPort = int.Parse(line[4..]);
        }
    }

    public int TcpPort { get; }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}
