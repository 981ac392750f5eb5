/*
 * Remembers the window's settings between runs as JSON in settings.json under the user's
 * application-data folder. A missing file loads the defaults; a broken one throws, and the window
 * logs it and goes on with the defaults. Blank strings fall back to the control defaults in the
 * window through NormalizeText.
 */
using System.IO;
using System.Text.Json;

namespace WpfApp1;

internal sealed class MainWindowSettings
{
    public string? PreferredPortName { get; init; }
    public string? BaudRate { get; init; }
    public string? Parity { get; init; }
    public string? StopBits { get; init; }
    public string? DataBits { get; init; }
    public string? Timeout { get; init; }
    public string? MasterId { get; init; }
    public string? TargetSlaveId { get; init; }
    public bool SwapCrcBytes { get; init; }
    public int[]? ScanBaudRates { get; init; }
    public int[]? ExtraScanBaudRates { get; init; }
    public int[]? ScanDataBits { get; init; }
    public string[]? ScanParities { get; init; }
    public string[]? ScanStopBits { get; init; }
    public string? IdScanStart { get; init; }
    public string? IdScanEnd { get; init; }
    public bool ScanFullIdRange { get; init; }
    public string RegisterDisplayFormat { get; init; } = "u16";
    public int RegisterByteOrder { get; init; }
    public string RegisterCustomOrder { get; init; } = "ABCD";
    public string? IdProbeRegister { get; init; }
    public byte IdScanFunctionCode { get; init; } = 3;
    public string? RegisterScanStart { get; init; }
    public string? RegisterScanEnd { get; init; }
    public byte RegisterFunctionCode { get; init; } = 3;
    public string? WriteRegisterAddress { get; init; }
    public string? WriteRegisterValue { get; init; }
    public string? TcpHost { get; init; }
    public string? TcpPort { get; init; }
    public string? TcpTimeout { get; init; }
    public string? TcpTargetUnit { get; init; }
}

internal sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WpfApp1", "settings.json");

    public MainWindowSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            return new();
        }

        return JsonSerializer.Deserialize<MainWindowSettings>(File.ReadAllText(_filePath), JsonOptions)
            ?? throw new InvalidDataException("设置文件为空。");
    }

    public void Save(MainWindowSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
