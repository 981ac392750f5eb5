/*
 * Round-trips MainWindowSettings through AppSettingsStore and checks both the defaults for a
 * missing file and the exceptions for unreadable content. Each test runs in its own temporary
 * folder: xUnit creates a new class instance per test, the constructor points the config folder at
 * that folder, and Dispose deletes it.
 */
namespace WpfApp1.Tests;

/// <summary>
/// Points the application-data folder (XDG_CONFIG_HOME on Linux) at a fresh folder per test.
/// </summary>
public sealed class AppSettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("settings").FullName;

    /// <summary>
    /// The environment variable is process-wide and is not reset in Dispose, so it keeps pointing
    /// at this folder until the next test instance overwrites it.
    /// </summary>
    public AppSettingsStoreTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // Every listed property gets a value, so one that Save or Load drops or renames makes the
        // comparison below fail.
        var settings = new MainWindowSettings
        {
            PreferredPortName = "COM4", BaudRate = "19200", Parity = "Even", StopBits = "Two", DataBits = "7", Timeout = "800",
            MasterId = "1", TargetSlaveId = "7", SwapCrcBytes = true, ScanBaudRates = [9600, 19200], ExtraScanBaudRates = [250000],
            ScanDataBits = [7, 8], ScanParities = ["None", "Odd"], ScanStopBits = ["One"], IdScanStart = "1", IdScanEnd = "20",
            ScanFullIdRange = true, RegisterDisplayFormat = "f32", RegisterByteOrder = 4, RegisterCustomOrder = "CDAB",
            IdProbeRegister = "0", IdScanFunctionCode = 4, RegisterScanStart = "100", RegisterScanEnd = "120", RegisterFunctionCode = 1,
            WriteRegisterAddress = "5", WriteRegisterValue = "42", TcpHost = "localhost", TcpPort = "1502", TcpTimeout = "1000", TcpTargetUnit = "7",
        };

        new AppSettingsStore().Save(settings);

        // With strict set, the check also fails if the loaded object carries members that the
        // expected one lacks.
        Assert.Equivalent(settings, new AppSettingsStore().Load(), strict: true);
    }

    [Fact]
    public void MissingFileGivesDefaults()
    {
        var settings = new AppSettingsStore().Load();

        Assert.Equal("u16", settings.RegisterDisplayFormat);
        Assert.Equal((byte)3, settings.RegisterFunctionCode);
        Assert.Null(settings.PreferredPortName);
    }

    [Fact]
    public void BrokenOrEmptyFileThrows()
    {
        // The path is where Load looks under the config folder: a WpfApp1 subfolder that holds
        // settings.json.
        var file = Path.Combine(_folder, "WpfApp1", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // A truncated document fails inside the JSON parser. The literal null parses but yields no
        // object, and Load reports that case as InvalidDataException.
        File.WriteAllText(file, "{ \"BaudRate\": ");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => new AppSettingsStore().Load());
        File.WriteAllText(file, "null");
        Assert.Throws<InvalidDataException>(() => new AppSettingsStore().Load());
    }
}
