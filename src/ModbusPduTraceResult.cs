namespace WpfApp1;

/// <summary>
/// Holds raw bytes per transmission while returning the normal Modbus PDU outcome.
/// </summary>
internal sealed record ModbusPduTraceResult(
    byte[] RequestFrame,
    byte[] ResponseFrame,
    ModbusPduResponse Response,
    ModbusReadFailureKind FailureKind,
    string FailureMessage);
