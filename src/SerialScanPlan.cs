/*
 * Expands the chosen serial parameters into every combination of baud rate, data bits, parity and
 * stop bits for one port and timeout, after validating each list.
 */
using System.IO.Ports;
using System.Linq;

namespace WpfApp1;

internal static class SerialScanPlan
{
    public static SerialConnectionSettings[] Build(string portName, int timeout, int[] baudRates,
        int[] dataBits, Parity[] parities, StopBits[] stopBits)
    {
        if (baudRates.Length == 0 || dataBits.Length == 0 || parities.Length == 0 || stopBits.Length == 0)
            throw new InvalidOperationException("波特率、数据位、校验、停止位每类至少勾选一项。");
        // StopBits.None is rejected along with undefined values, because SerialPort does not
        // accept it.
        if (baudRates.Any(b => b is < 1 or > 4_000_000) || dataBits.Any(b => b is < 5 or > 8) ||
            parities.Any(p => !Enum.IsDefined(p)) || stopBits.Any(s => s is StopBits.None || !Enum.IsDefined(s)))
            throw new InvalidOperationException("扫描候选参数无效。");
        // Duplicates are dropped; baud varies slowest and stop bits fastest. For example, 2 bauds,
        // 1 data-bit value, 3 parities and 1 stop bit give 6 settings.
        return baudRates.Distinct().SelectMany(baud => dataBits.Distinct().SelectMany(bits =>
            parities.Distinct().SelectMany(parity => stopBits.Distinct()
                .Select(stop => new SerialConnectionSettings(portName, baud, parity, bits, stop, timeout)))))
            .ToArray();
    }
}
