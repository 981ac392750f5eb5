/*
 * Code-behind for the main window: it connects the WPF controls to two long-lived Modbus masters,
 * one serial RTU and one TCP, and runs one long task at a time, which can be an ID scan,
 * auto-detect, a register scan, a single register write or a raw function request. Every task
 * starts through TryBeginOperation, which creates the cancellation source and completion source
 * used by the Stop buttons and by OnClosing, and ends in EndOperation from a finally block.
 * Requests go through an IModbusChannel that BuildChannel creates for each task from the current
 * mode and inputs. Successful register reads are added to _registerResults, and its change handler
 * copies them into a raw map and a formatted list that the grid binds to. Control values are saved
 * through a debounce timer and again when the window closes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace WpfApp1;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshot of one register scan: the channel and inputs taken when the scan started, plus
    /// NextAddress, the first address not yet read. Pausing stores a copy with a new NextAddress
    /// using `with`, so a resumed scan keeps the original channel and range even if the UI inputs
    /// have changed since.
    /// </summary>
    private sealed record RegisterScanSession(
        IModbusChannel Channel,
        byte SlaveId,
        byte FunctionCode,
        int StartAddress,
        int EndAddress,
        int NextAddress,
        bool SwapCrcBytes);

    /// <summary>
    /// Which long task is running. None means idle. Only one task runs at a time, and UpdateUiState
    /// and the Stop handlers branch on this value.
    /// </summary>
    private enum OperationKind
    {
        None,
        IdScan,
        AutoDetect,
        RegisterScan,
        WriteRegister,
        FunctionRequest
    }

    /// <summary>
    /// Upper limit for the target id in TCP mode; GetMaxTargetId uses 247 for RTU, the highest
    /// serial unicast address in Modbus.
    /// </summary>
    private const int MaxTargetSlaveId = 255;

    /// <summary>
    /// Successful register reads, in arrival order. Its CollectionChanged handler keeps
    /// _rawRegisters and _displayResults in step, and Clear raises Reset, which also wipes the
    /// display overrides.
    /// </summary>
    private readonly ObservableCollection<RegisterScanResult> _registerResults = new();
    /// <summary>
    /// Rows bound to the results grid. When a group is reformatted its row is replaced by index
    /// rather than changed, so old row references stop matching the current list.
    /// </summary>
    private readonly ObservableCollection<RegisterDisplayRow> _displayResults = new();
    /// <summary>
    /// Latest raw read for each (function code, address). The function code is part of the key, so
    /// the same address read with 03 and with 04 stays separate, and a repeat read of one key
    /// overwrites the earlier value.
    /// </summary>
    private readonly Dictionary<(byte FunctionCode, int Address), RegisterScanResult> _rawRegisters = new();
    /// <summary>
    /// Maps (function code, group start address) to the row index in _displayResults, so
    /// UpdateDisplayGroup can replace an existing row instead of adding a duplicate.
    /// </summary>
    private readonly Dictionary<(byte FunctionCode, int Address), int> _displayRowIndexes = new();
    private readonly RegisterDisplayOverrides _registerDisplayOverrides = new();
    /// <summary>
    /// Last address of the current scan range, passed to the formatter as its upper bound. A new
    /// scan sets it before any result arrives.
    /// </summary>
    private int _displayEnd = ushort.MaxValue;
    /// <summary>
    /// Set while the code itself rebuilds the grid or fills the format controls, so the selection
    /// and option handlers ignore the events this causes.
    /// </summary>
    private bool _updatingRegisterDisplay;
    /// <summary>
    /// Exists only while a task runs; EndOperation disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    private OperationKind _currentOperation;
    /// <summary>
    /// A non-null value enables the Resume button. It is cleared when a scan completes, when a new
    /// scan starts and when results are cleared.
    /// </summary>
    private RegisterScanSession? _pausedRegisterScan;
    private readonly ObservableCollection<string> _logEntries = new();
    /// <summary>
    /// Both masters live as long as the window. The channels built for each task wrap them, and
    /// OnClosed disposes them.
    /// </summary>
    private readonly ModbusRtuMaster _modbusMaster = new();
    private readonly ModbusTcpMaster _tcpMaster = new();
    /// <summary>
    /// Debounce timer for saving settings. Every change restarts it, so a burst of typing gives one
    /// save 350 ms after the last keystroke.
    /// </summary>
    private readonly DispatcherTimer _settingsSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// True while saved settings are being applied to the controls, so the change events raised by
    /// that restore do not schedule a save.
    /// </summary>
    private bool _isApplyingSettings;
    /// <summary>
    /// Port name to keep even when no such port is present now; RefreshPorts and CaptureSettings
    /// fall back to it.
    /// </summary>
    private string? _preferredPortName;
    private MainWindowSettings _loadedSettings = new();
    /// <summary>
    /// Message of the last failed save, so a save that fails the same way again is not logged
    /// again.
    /// </summary>
    private string? _lastSettingsError;
    /// <summary>
    /// Rates offered in the baud combo; the same rates start checked in the auto-detect panel.
    /// </summary>
    private static readonly int[] CommonBaudRates =
    {
        9600,
        19200,
        38400,
        57600,
        115200,
        4800,
        2400,
        1200
    };

    /// <summary>
    /// Built-in auto-detect rates. Any rate outside this list is treated as custom and saved
    /// separately as ExtraScanBaudRates.
    /// </summary>
    private static readonly int[] ScanBaudRateOptions =
    {
        9600,
        19200,
        38400,
        57600,
        115200,
        4800,
        2400,
        1200,
        600,
        300,
        14400,
        28800,
        76800,
        128000,
        230400,
        256000,
        460800,
        921600
    };

    /// <summary>
    /// Completed by EndOperation and awaited by OnClosing. RunContinuationsAsynchronously keeps the
    /// close continuation from running inline inside EndOperation, before it has finished resetting
    /// state.
    /// </summary>
    private TaskCompletionSource? _operationCompletion;
    /// <summary>
    /// Set once a running task has ended during a close request, so the second Close call goes
    /// straight to the base class.
    /// </summary>
    private bool _closing;
    private readonly LicenseStore _licenseStore = new();
    private readonly AppSettingsStore _settingsStore = new();
    /// <summary>
    /// CaptureSettings stores no mode, so every new window starts in RTU.
    /// </summary>
    private ConnectionMode _connectionMode = ConnectionMode.Rtu;

    /// <summary>
    /// The call order matters. Combo items exist before saved values select among them. The saved
    /// port name is known before RefreshPorts builds the port list. Persistence handlers are
    /// attached only after restore, so loading does not trigger a save.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ApplyWindowIcon();
        RegisterResultsDataGrid.ItemsSource = _displayResults;
        _registerResults.CollectionChanged += RegisterResults_CollectionChanged;
        LoadDefaults();
        LoadSavedSettings();
        RefreshPorts();
        ApplySavedSettings();
        InitializeSettingsPersistence();
        ApplyConnectionModePanels();
        UpdateLicenseBadge();
        UpdateUiState();
        UpdateConnectionSummary(includeMasterNote: true);
        UpdateLogCopyButtonsState();
    }

    /// <summary>
    /// The icon file is optional; if it is missing the window keeps the default icon.
    /// </summary>
    private void ApplyWindowIcon()
    {
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (!File.Exists(icoPath)) return;
        Icon = BitmapFrame.Create(new Uri(icoPath, UriKind.Absolute));
    }

    /// <summary>
    /// Any task still running is cancelled. Settings are saved at once instead of through the
    /// timer, so a change made within the last 350 ms is not lost before the masters are disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        SaveSettingsNow();
        _modbusMaster.Dispose();
        _tcpMaster.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// If a task is running, this close is cancelled, the task is told to stop, and after its
    /// completion task finishes the window closes again with _closing set. OnClosed therefore
    /// disposes the masters only after the task's finally block has run.
    /// </summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_closing && _operationCompletion is { } operationCompletion)
        {
            e.Cancel = true;
            _operationCts?.Cancel();
            await operationCompletion.Task;
            _closing = true;
            Close();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Combo items are enum names from Parity and StopBits, so ParseEnum can turn the selection
    /// back into a value. Auto-detect checkboxes carry typed values in Tag; the common rates, 8
    /// data bits, None/Even/Odd parity and One/Two stop bits start checked.
    /// </summary>
    private void LoadDefaults()
    {
        foreach (var baudRate in CommonBaudRates)
        {
            BaudRateComboBox.Items.Add(baudRate.ToString());
        }

        BaudRateComboBox.Text = "9600";

        foreach (var parity in Enum.GetNames<Parity>())
        {
            ParityComboBox.Items.Add(parity);
        }

        ParityComboBox.SelectedItem = Parity.None.ToString();

        foreach (var dataBits in new[] { 8, 7, 6, 5 })
        {
            DataBitsComboBox.Items.Add(dataBits.ToString());
        }

        DataBitsComboBox.SelectedItem = "8";

        StopBitsComboBox.Items.Add(StopBits.One.ToString());
        StopBitsComboBox.Items.Add(StopBits.Two.ToString());
        StopBitsComboBox.Items.Add(StopBits.OnePointFive.ToString());
        StopBitsComboBox.SelectedItem = StopBits.One.ToString();
        IdScanFunctionCodeComboBox.SelectedIndex = 0;
        RegisterFunctionCodeComboBox.SelectedIndex = 0;

        foreach (var baudRate in ScanBaudRateOptions)
        {
            AddScanOption(ScanBaudRatesPanel, baudRate, baudRate.ToString(), CommonBaudRates.Contains(baudRate));
        }

        foreach (var dataBits in new[] { 8, 7, 6, 5 })
        {
            AddScanOption(ScanDataBitsPanel, dataBits, dataBits.ToString(), dataBits == 8);
        }

        foreach (var parity in new[] { Parity.None, Parity.Even, Parity.Odd, Parity.Mark, Parity.Space })
        {
            AddScanOption(ScanParitiesPanel, parity, parity switch
            {
                Parity.None => "None 无",
                Parity.Even => "Even 偶",
                Parity.Odd => "Odd 奇",
                Parity.Mark => "Mark 1",
                _ => "Space 0"
            }, parity is Parity.None or Parity.Even or Parity.Odd);
        }

        foreach (var stopBits in new[] { StopBits.One, StopBits.Two, StopBits.OnePointFive })
        {
            AddScanOption(ScanStopBitsPanel, stopBits, FormatStopBitsForSummary(stopBits.ToString()), stopBits != StopBits.OnePointFive);
        }

        // An extra entry with code 0 marks a custom function. For that entry the window enables
        // the custom code box and reads the code from it as hex.
        FullFunctionCodeComboBox.ItemsSource = ModbusProtocol.Functions
            .Append(new(0, "自定义功能码", "", "输入功能码和设备手册规定的数据；仅校验帧与功能码，响应内容按设备协议解释。", false))
            .ToArray();
        FullFunctionCodeComboBox.DisplayMemberPath = nameof(ModbusFunction.Label);
        FullFunctionCodeComboBox.SelectedIndex = 0;
        TcpHostTextBox.Text = "127.0.0.1";
        TcpPortTextBox.Text = "502";
        TcpTimeoutTextBox.Text = "500";
        TcpTargetUnitTextBox.Text = "1";
    }

    /// <summary>
    /// The port to select is the current selection, or the remembered name when nothing is
    /// selected. If that port is listed it is selected. If no port was wanted, the first port is
    /// chosen. If the wanted port is missing, nothing is selected instead of picking another port.
    /// Example: remembered COM3 with ports COM1 and COM4 leaves no selection, and the next task
    /// fails in GetSelectedPortName.
    /// </summary>
    private void RefreshPorts()
    {
        var previousSelection = PortComboBox.SelectedItem as string;
        var currentSelection = !string.IsNullOrWhiteSpace(previousSelection) ? previousSelection : _preferredPortName;
        var portNames = SerialPort.GetPortNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        PortComboBox.ItemsSource = portNames;

        if (!string.IsNullOrWhiteSpace(currentSelection) &&
            portNames.Contains(currentSelection, StringComparer.OrdinalIgnoreCase))
        {
            PortComboBox.SelectedItem = currentSelection;
        }
        else if (string.IsNullOrWhiteSpace(currentSelection) && portNames.Length > 0)
        {
            PortComboBox.SelectedIndex = 0;
        }
        else
        {
            PortComboBox.SelectedItem = null;
        }

        Log(portNames.Length == 0
            ? "检测到 0 个串口。无可用串口"
            : $"检测到 {portNames.Length} 个串口。{string.Join(", ", portNames)}");
    }

    /// <summary>
    /// The right column handles the wheel itself: it scrolls by e.Delta pixels (usually 120 per
    /// notch) and marks the event handled, so inner grids and text boxes do not capture the wheel.
    /// Wheel input from open dropdowns and menus is left to them.
    /// </summary>
    private void RightColumnScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (IsPopupWheelSource(e.OriginalSource as DependencyObject)) return;
        if (sender is ScrollViewer viewer)
        {
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks up from the wheel source. It uses the visual parent where there is one and falls back
    /// to the logical parent, which links popup content back to its owner. It returns true for
    /// combo items, menus, context menus, an open combo box, or the root element of a combo box's
    /// PART_Popup.
    /// </summary>
    private static bool IsPopupWheelSource(DependencyObject? source)
    {
        for (var current = source; current is not null; current = current is Visual or Visual3D
            ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (current is ComboBoxItem or MenuItem or System.Windows.Controls.ContextMenu || current is ComboBox { IsDropDownOpen: true }) return true;
            if (current is FrameworkElement { TemplatedParent: ComboBox comboBox }
                && comboBox.Template.FindName("PART_Popup", comboBox) is Popup popup
                && popup.Child == current) return true;
        }
        return false;
    }

    private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshPorts();
    }

    /// <summary>
    /// Only closes the RTU master's port. The custom summary text stays until the next settings
    /// change rebuilds the summary.
    /// </summary>
    private async void ClosePortButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _modbusMaster.CloseAsync();
            UpdateConnectionSummary("串口已关闭。下次读写会按当前设置重新打开。", false);
            Log("串口已关闭。", false);
        }
        catch (Exception ex)
        {
            Log($"关闭串口失败: {ex.Message}");
        }
    }

    /// <summary>
    /// The TCP summary text is set directly and is replaced on the next settings change.
    /// </summary>
    private async void TcpDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _tcpMaster.CloseAsync();
            TcpConnectionSummaryTextBlock.Text = "TCP 连接已断开。下次读写会按当前设置重新连接。";
            Log("TCP 连接已断开。", false);
        }
        catch (Exception ex)
        {
            Log($"断开 TCP 连接失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing if RTU is already active. The mode buttons are disabled while a task runs, so
    /// the mode never changes during a request.
    /// </summary>
    private void ModeRtuButton_Click(object sender, RoutedEventArgs e)
    {
        if (_connectionMode == ConnectionMode.Rtu) return;
        _connectionMode = ConnectionMode.Rtu;
        ApplyConnectionModePanels();
        UpdateUiState();
        UpdateConnectionSummary(includeMasterNote: true);
        Log("已切换到 RTU 模式。", false);
    }

    /// <summary>
    /// Same flow as the RTU switch, in the other direction.
    /// </summary>
    private void ModeTcpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_connectionMode == ConnectionMode.Tcp) return;
        _connectionMode = ConnectionMode.Tcp;
        ApplyConnectionModePanels();
        UpdateUiState();
        UpdateConnectionSummary(includeMasterNote: true);
        Log("已切换到 TCP 模式。", false);
    }

    /// <summary>
    /// The auto-detect group appears only in RTU mode, because it lists serial parameters.
    /// </summary>
    private void ApplyConnectionModePanels()
    {
        var isRtu = _connectionMode == ConnectionMode.Rtu;
        RtuConnectionPanel.Visibility = isRtu ? Visibility.Visible : Visibility.Collapsed;
        SerialScanOptionsGroup.Visibility = isRtu ? Visibility.Visible : Visibility.Collapsed;
        TcpConnectionPanel.Visibility = isRtu ? Visibility.Collapsed : Visibility.Visible;
        ModeRtuButton.Style = isRtu
            ? (Style)FindResource("SegmentButtonActiveStyle")
            : (Style)FindResource("SegmentButtonStyle");
        ModeTcpButton.Style = isRtu
            ? (Style)FindResource("SegmentButtonStyle")
            : (Style)FindResource("SegmentButtonActiveStyle");
    }

    /// <summary>
    /// Badge text and colour come from the licence store each time this is called.
    /// </summary>
    private void UpdateLicenseBadge()
    {
        var activated = _licenseStore.IsActivated(out _);
        LicenseBadgeTextBlock.Text = activated ? "已授权" : "未授权";
        LicenseBadgeTextBlock.Foreground = activated
            ? (Brush)FindResource("SuccessBrush")
            : (Brush)FindResource("DangerBrush");
    }

    /// <summary>
    /// If the store returns no machine code, a fresh one is computed for display. Choosing Yes
    /// clears an active licence and refreshes the badge; a failure to clear is shown in a dialog
    /// and the badge is left as it was.
    /// </summary>
    private void LicenseInfoButton_Click(object sender, RoutedEventArgs e)
    {
        var activated = _licenseStore.IsActivated(out var machineCode);
        if (string.IsNullOrEmpty(machineCode))
        {
            machineCode = MachineCodeProvider.GetMachineCode();
        }

        var statusText = activated ? "已授权" : "未授权";
        var result = MessageBox.Show(
            $"授权状态: {statusText}\r\n" +
            $"机器码:\r\n{machineCode}\r\n\r\n" +
            (activated ? "如需取消激活，请点击「是」。取消后需要重启软件并重新激活。" : "请使用算号器根据上述机器码生成激活码，并在启动时的激活窗口中输入。"),
            "授权信息",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (activated && result == MessageBoxResult.Yes)
        {
            try
            {
                _licenseStore.Clear();
                UpdateLicenseBadge();
                MessageBox.Show("已取消激活。请重启软件以重新激活。", "已取消", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("取消激活失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Inputs are validated before the device list is cleared, so bad input keeps the previous
    /// results. An OperationCanceledException counts as a user stop only when this task's token was
    /// cancelled; any other one goes to the general failure path.
    /// </summary>
    private async void StartIdScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBeginOperation(OperationKind.IdScan))
            {
                return;
            }

            try
            {
                var parameters = GetIdScanParameters();
                DiscoveredDevicesListBox.Items.Clear();
                IdScanResultTextBlock.Text = "正在扫描设备 ID...";

                await RunIdScanAsync(parameters, BuildChannel(), _operationCts!.Token);
            }
            catch (OperationCanceledException) when (_operationCts?.IsCancellationRequested == true)
            {
                ReportIdScanStopped();
            }
            catch (Exception ex)
            {
                IdScanResultTextBlock.Text = "ID扫描失败：" + ex.Message;
                ReportOperationError(ex);
            }
            finally
            {
                EndOperation();
            }
        }

    /// <summary>
    /// Tries each id from StartId to EndId with a one-register read. Cancellation is checked before
    /// and after each request, so a stop shows quickly and a reply to a cancelled read is never
    /// listed. Any decoded reply, including an exception reply, counts as a found device. Without
    /// the full-range option the method returns at the first hit and skips the summary. Example:
    /// range 1..5 with devices at 3 and 5 lists both in full-range mode and stops at 3 otherwise.
    /// </summary>
    private async Task RunIdScanAsync(IdScanParameters parameters, IModbusChannel channel, CancellationToken cancellationToken)
        {
            UpdateOperationStatus(OperationKind.IdScan, $"正在扫描 ID {parameters.StartId}~{parameters.EndId}，寄存器 {parameters.RegisterAddress}。", true);

        var id = parameters.StartId;
        while (id <= parameters.EndId)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                ReportIdScanStopped();
                return;
            }

            UpdateOperationStatus(OperationKind.IdScan, $"正在尝试 ID {id} / {parameters.EndId}，已发现 {DiscoveredDevicesListBox.Items.Count} 个 ID。", false);
            var response = await TryReadRegisterAsync(channel, (byte)id, parameters.RegisterAddress, parameters.FunctionCode, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                ReportIdScanStopped();
                return;
            }

            if (response is not null)
            {
                // Only the first device found is copied into the target id box for the current
                // mode, with the working connection shown in the summary.
                if (DiscoveredDevicesListBox.Items.Count == 0)
                {
                    if (channel is RtuChannel rtu)
                    {
                        TargetSlaveIdTextBox.Text = id.ToString();
                        UpdateConnectionSummary($"最近通信成功: {rtu.Settings.PortName} / {rtu.Settings.BaudRate} / {FormatSerialFormat(rtu.Settings)}", false);
                    }
                    else if (channel is TcpChannel tcp)
                    {
                        TcpTargetUnitTextBox.Text = id.ToString();
                        UpdateConnectionSummary($"最近通信成功: TCP {tcp.Settings.Host}:{tcp.Settings.Port} / 目标单元 {id}", false);
                    }
                }

                // A success shows the first value read; an exception reply shows its code in hex.
                var item = response.IsSuccess
                    ? $"ID {id} · 地址 {parameters.RegisterAddress} · 值 {response.Values[0]} ({FormatHex(response.Values[0])})"
                    : $"ID {id} · 返回异常码 0x{response.ExceptionCode:X2}";
                DiscoveredDevicesListBox.Items.Add(item);
                Log(item);
                IdScanResultTextBlock.Text = parameters.ScanFullRange
                    ? $"已发现 {DiscoveredDevicesListBox.Items.Count} 个 ID，继续扫描..."
                    : item;

                if (!parameters.ScanFullRange)
                {
                    return;
                }
            }

            id++;
        }

        var summary = $"ID {parameters.StartId}~{parameters.EndId} 扫描完成，共发现 {DiscoveredDevicesListBox.Items.Count} 个可响应的 ID。";
        IdScanResultTextBlock.Text = summary;
        UpdateOperationStatus(OperationKind.IdScan, summary, false);
        Log(summary, false);
    }

    /// <summary>
    /// Probes StartId..EndId for every checked serial combination on the selected port. Each hit is
    /// listed with its settings; the first one is put into the controls. Without the full-range
    /// option the search ends at the first hit. A stop surfaces as OperationCanceledException.
    /// </summary>
    private async Task AutoDetectCommunicationAsync(IdScanParameters parameters, CancellationToken cancellationToken)
    {
        var candidates = SerialScanPlan.Build(
            GetSelectedPortName(),
            GetTimeoutMilliseconds(),
            SelectedScanOptions<int>(ScanBaudRatesPanel),
            SelectedScanOptions<int>(ScanDataBitsPanel),
            SelectedScanOptions<Parity>(ScanParitiesPanel),
            SelectedScanOptions<StopBits>(ScanStopBitsPanel));
        UpdateOperationStatus(OperationKind.AutoDetect, $"正在探测 {candidates.Length} 组串口参数，ID {parameters.StartId}~{parameters.EndId}。", true);

        foreach (var settings in candidates)
        {
            var channel = new RtuChannel(settings, _modbusMaster, SwapCrcBytesCheckBox.IsChecked == true);
            for (var id = parameters.StartId; id <= parameters.EndId; id++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                UpdateOperationStatus(OperationKind.AutoDetect, $"正在尝试 {settings.BaudRate} / {FormatSerialFormat(settings)} / ID {id}，已发现 {DiscoveredDevicesListBox.Items.Count} 个。", false);
                var response = await TryReadRegisterAsync(channel, (byte)id, parameters.RegisterAddress, parameters.FunctionCode, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (response is null)
                {
                    continue;
                }

                if (DiscoveredDevicesListBox.Items.Count == 0)
                {
                    ApplyConnectionSettingsToUi(settings);
                    TargetSlaveIdTextBox.Text = id.ToString();
                }

                var item = $"ID {id} · {settings.BaudRate} · {settings.DataBits} · {FormatParity(settings.Parity)} · {FormatStopBits(settings.StopBits)}";
                DiscoveredDevicesListBox.Items.Add(item);
                Log(item);
                IdScanResultTextBlock.Text = item;
                if (!parameters.ScanFullRange)
                {
                    UpdateOperationStatus(OperationKind.AutoDetect, "参数探测成功：" + item, false);
                    return;
                }
            }
        }

        var summary = $"参数探测完成，{candidates.Length} 组参数中共发现 {DiscoveredDevicesListBox.Items.Count} 个可响应的 ID。";
        IdScanResultTextBlock.Text = summary;
        UpdateOperationStatus(OperationKind.AutoDetect, summary, false);
        Log(summary, false);
    }

    /// <summary>
    /// Compact serial format. Example: 8 data bits, None, One gives "8N1"; 7 data bits, Even, Two
    /// gives "7E2".
    /// </summary>
    private static string FormatSerialFormat(SerialConnectionSettings settings)
        => $"{settings.DataBits}{settings.Parity.ToString()[0]}{FormatStopBitsForSummary(settings.StopBits.ToString())}";

    private int GetMaxTargetId() => _connectionMode == ConnectionMode.Tcp ? MaxTargetSlaveId : 247;

    /// <summary>
    /// Choosing a function overwrites the data box with that function's example, so any edited data
    /// is lost on a switch. The custom code box is enabled only for the code 0 entry.
    /// </summary>
    private void FullFunctionCode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FullFunctionCodeComboBox.SelectedItem is not ModbusFunction selected)
        {
            return;
        }

        FunctionDataTextBox.Text = selected.Example;
        FunctionHelpTextBlock.Text = selected.Help;
        CustomFunctionCodeTextBox.IsEnabled = selected.Code == 0;
    }

    /// <summary>
    /// Builds the PDU as the function code followed by the hex data, checks it, then checks the
    /// mode and target id, all before any prompt. A custom code, or a PDU that is not read-only,
    /// needs a Yes in a dialog whose default is No. A cancelled prompt still runs EndOperation
    /// through the finally block.
    /// </summary>
    private async void SendFunctionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBeginOperation(OperationKind.FunctionRequest)) return;
        FunctionResponseTextBox.Clear();
        try
        {
            var selected = FullFunctionCodeComboBox.SelectedItem as ModbusFunction ?? throw new InvalidOperationException("请选择功能码。");
            var functionCode = selected.Code;
            // Custom codes are hex without a 0x prefix and must be 01..7F. Values from 0x80 upward
            // mark exception responses in Modbus.
            if (functionCode == 0 && (!byte.TryParse(CustomFunctionCodeTextBox.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out functionCode) ||
                functionCode is < 0x01 or > 0x7F)) throw new InvalidOperationException("自定义功能码必须为十六进制01~7F。");
            var data = ModbusProtocol.ParseHex(FunctionDataTextBox.Text);
            var pdu = new byte[data.Length + 1];
            pdu[0] = functionCode;
            data.CopyTo(pdu, 1);
            ModbusProtocol.ValidateRequest(pdu);
            // Functions flagged as serial-only are refused in TCP mode before anything is sent.
            if (_connectionMode == ConnectionMode.Tcp && ModbusProtocol.Functions.Any(f => f.Code == functionCode && f.SerialOnly)) throw new InvalidOperationException("此功能码仅适用于串行链路，请切换到RTU。");
            var targetId = (byte)ParseRequiredInteger(GetCurrentTargetIdText(), "目标站号", 1, GetMaxTargetId());
            var channel = BuildChannel();
            if (selected.Code == 0 || !ModbusProtocol.IsReadOnly(pdu))
            {
                var confirm = MessageBox.Show(
                    $"目标站号 {targetId}，功能码0x{functionCode:X2}。\r\nPDU: {FormatFrame(pdu)}\r\n\r\n此请求可能写入数据、重启设备或改变设备状态。确定发送？",
                    "确认设备操作", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes)
                {
                    FunctionStatusTextBlock.Text = "已取消，未发送请求。";
                    return;
                }
            }

            FunctionStatusTextBlock.Text = $"正在等待站号{targetId} / 功能码0x{functionCode:X2}的响应...";
            // The TX/RX trace is logged in every case, including when there was no reply.
            var result = await channel.ExecutePduAsync(targetId, pdu, _operationCts!.Token);
            var trace = "TX: " + FormatFrame(result.RequestFrame) + "\r\nRX: " + (result.ResponseFrame.Length == 0 ? "无响应" : FormatFrame(result.ResponseFrame));
            Log(trace.Replace("\r\n", " | "), false);
            // A stop can show up either as a Cancelled result or only as the token state, so both
            // are checked before the result is read.
            if (result.FailureKind == ModbusReadFailureKind.Cancelled || _operationCts!.Token.IsCancellationRequested)
            {
                FunctionStatusTextBlock.Text = result.FailureMessage ?? "已停止等待；已发送的设备操作无法撤销，写入结果请读取核对。";
                FunctionResponseTextBox.Text = trace;
                UpdateOperationStatus(OperationKind.FunctionRequest, FunctionStatusTextBlock.Text, false);
                Log(FunctionStatusTextBlock.Text, false);
                return;
            }
            if (result.Response is { } response)
            {
                FunctionStatusTextBlock.Text = response.IsSuccess ? "请求完成，收到有效响应。" : response.Description;
                FunctionResponseTextBox.Text = $"{trace}\r\n\r\n{response.Description}";
            }
            else
            {
                // Matches diagnostics function 0x08 with sub-function 0x0004, Force Listen Only
                // Mode, which by standard gets no reply. Example: data "00 04 00 00" makes the PDU
                // "08 00 04 00 00", which is 5 bytes, so this hint is shown instead of the generic
                // one.
                var cause = pdu.Length >= 5 && pdu[0] == 0x08 && pdu[1] == 0x00 && pdu[2] == 0x04
                    ? "只听模式命令按标准不返回响应，后续可能不再响应请求；不能据此确认是否执行。"
                    : "未确认执行结果；写入请求即便无回复也可能已执行，请读取核对。";
                FunctionStatusTextBlock.Text = "请求未获得有效响应：" + result.FailureMessage + " " + cause;
                FunctionResponseTextBox.Text = trace;
            }
            UpdateOperationStatus(OperationKind.FunctionRequest, FunctionStatusTextBlock.Text, false);
            Log(FunctionStatusTextBlock.Text);
        }
        catch (Exception ex)
        {
            FunctionStatusTextBlock.Text = ex is OperationCanceledException
                ? "已停止等待；已发送的设备操作无法撤销，写入结果请读取核对。"
                : "请求失败：" + ex.Message;
            ReportOperationError(ex);
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Only cancels when a function request is the current task.
    /// </summary>
    private void StopFunctionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOperation == OperationKind.FunctionRequest) RequestStop("正在停止功能请求的响应等待。");
    }

    /// <summary>
    /// The typed value goes in Tag so SelectedScanOptions&lt;T&gt; can cast it back. T must match
    /// the Tag type: int for rates and data bits, Parity and StopBits for the others. IsChecked is
    /// set in the initializer before the handlers are attached, so creating a checked box raises no
    /// Checked event.
    /// </summary>
    private void AddScanOption<T>(Panel panel, T value, string label, bool selected)
    {
        var checkBox = new CheckBox
        {
            Tag = value,
            Content = label,
            IsChecked = selected,
            Margin = new Thickness(0, 2, 12, 4)
        };
        checkBox.Checked += SettingsToggleChanged;
        checkBox.Unchecked += SettingsToggleChanged;
        panel.Children.Add(checkBox);
    }

    /// <summary>
    /// The cast throws if T does not match the Tag type stored by AddScanOption.
    /// </summary>
    private static T[] SelectedScanOptions<T>(Panel panel)
        => panel.Children
            .OfType<CheckBox>()
            .Where(c => c.IsChecked == true)
            .Select(c => (T)c.Tag!)
            .ToArray();

    /// <summary>
    /// A null array keeps the defaults from LoadDefaults. Otherwise the boxes whose Tag text
    /// matches are checked, ignoring case, and all others are unchecked, so an empty array unchecks
    /// everything. Saved names with no matching box are logged. Example: saved ["9600", "250000"]
    /// without a 250000 box checks 9600 only and reports 250000.
    /// </summary>
    private void RestoreScanOptions<T>(Panel panel, T[]? selected)
    {
        if (selected is null) return;
        var selectedNames = selected.Select(value => value?.ToString()).ToArray();
        foreach (var checkBox in panel.Children.OfType<CheckBox>())
        {
            checkBox.IsChecked = selectedNames.Contains(checkBox.Tag?.ToString(), StringComparer.OrdinalIgnoreCase);
        }

        var availableNames = panel.Children
            .OfType<CheckBox>()
            .Select(check => check.Tag?.ToString())
            .ToArray();
        var unavailable = selectedNames.Where(name => !availableNames.Contains(name, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (unavailable.Length > 0)
        {
            Log("历史扫描选项已失效，请重新勾选：" + string.Join(", ", unavailable), false);
        }
    }

    /// <summary>
    /// Accepts 1..4,000,000. A rate that is already listed is just checked, and its Checked event
    /// schedules the save. A new box starts checked without raising Checked, so the save is
    /// scheduled here. ParseRequiredInteger reports bad input through InvalidOperationException,
    /// which is logged.
    /// </summary>
    private void AddScanBaudRate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var parsed = ParseRequiredInteger(CustomScanBaudRateTextBox.Text, "自定义波特率", 1, 4_000_000);
            var existing = ScanBaudRatesPanel.Children.OfType<CheckBox>().FirstOrDefault(c => c.Tag is int b && b == parsed);
            if (existing is not null) existing.IsChecked = true;
            else { AddScanOption(ScanBaudRatesPanel, parsed, parsed.ToString(), true); ScheduleSettingsSave(); }
            CustomScanBaudRateTextBox.Clear();
        }
        catch (InvalidOperationException ex) { Log(ex.Message); }
    }

    /// <summary>
    /// A Tag of "all" checks every box and any other tag clears them all. Each box that changes
    /// schedules a save through its own handler.
    /// </summary>
    private void SelectScanOptions_Click(object sender, RoutedEventArgs e)
    {
        var select = sender is Button { Tag: string tag } && tag == "all";
        foreach (var panel in new Panel[] { ScanBaudRatesPanel, ScanDataBitsPanel, ScanParitiesPanel, ScanStopBitsPanel })
        {
            foreach (var check in panel.Children.OfType<CheckBox>())
                check.IsChecked = select;
        }
    }

    /// <summary>
    /// Reads one register per request from NextAddress to EndAddress. Every frame is logged, but
    /// only successful replies are added to the results; exception replies and silence are logged
    /// only. Each of the three cancellation checks pauses at the current address, so that address
    /// is read again on resume and a cancelled read is never recorded.
    /// </summary>
    private async Task RunRegisterScanAsync(RegisterScanSession session, CancellationToken cancellationToken)
    {
        RegisterScanStatusTextBlock.Text = $"正在扫描寄存器 {session.NextAddress} ~ {session.EndAddress}...";
        Log($"开始寄存器扫描: 站号 {session.SlaveId}, 功能码 0x{session.FunctionCode:X2}, 范围 {session.StartAddress}~{session.EndAddress}。", false);

        for (var address = session.NextAddress; address <= session.EndAddress; address++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                PauseRegisterScan(session, address);
                return;
            }

            // Progress is refreshed when the offset from StartAddress is a multiple of 32, which
            // limits UI work. Example: start 100 gives updates at 100, 132, 164, ...; a resume
            // from 150 updates first at 164.
            if ((address - session.StartAddress) % 32 == 0 || address == session.StartAddress)
            {
                UpdateRegisterProgress(
                    session.StartAddress,
                    address,
                    session.EndAddress,
                    $"正在扫描寄存器 {address} / {session.EndAddress}...",
                    nextAddress: address);
            }

            ModbusReadTraceResult traceResult;
            try
            {
                traceResult = await ReadRegisterWithTraceAsync(
                    session.Channel,
                    session.SlaveId,
                    (ushort)address,
                    session.FunctionCode,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                PauseRegisterScan(session, address);
                return;
            }

            if (traceResult.FailureKind == ModbusReadFailureKind.Cancelled || cancellationToken.IsCancellationRequested)
            {
                PauseRegisterScan(session, address);
                return;
            }

            LogRegisterScanFrame(address, traceResult);
            if (traceResult.Response is { IsSuccess: true } response)
            {
                var value = response.Values[0];
                _registerResults.Add(new RegisterScanResult(
                    address,
                    session.FunctionCode,
                    value,
                    DateTime.Now,
                    "读取成功"));

                RegisterScanStatusTextBlock.Text = $"寄存器 {address} 读取成功，值 {value} ({FormatHex(value)})。";
            }
        }

        // Reaching the end leaves nothing to resume, so the paused session is dropped and progress
        // shows 100%.
        _pausedRegisterScan = null;
        UpdateRegisterProgress(
            session.StartAddress,
            session.EndAddress,
            session.EndAddress,
            $"扫描完成，共找到 {_registerResults.Count} 个可读寄存器。",
            complete: true);
        Log($"寄存器扫描完成，共找到 {_registerResults.Count} 个可读寄存器。", false);
    }

    /// <summary>
    /// The request is built and checked before results are cleared, so bad input keeps the old
    /// results. Clearing raises Reset, which also drops all per-address display rules. _displayEnd
    /// is set before any read so the formatter has its bound. A user stop reaches
    /// ReportOperationError only if it throws; normal pauses return without an exception.
    /// </summary>
    private async void StartRegisterScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBeginOperation(OperationKind.RegisterScan))
            {
                return;
            }

            try
            {
                var request = BuildRegisterScanRequest();
                _registerResults.Clear();
                _displayEnd = request.EndAddress;
                _pausedRegisterScan = null;
                UpdateRegisterProgress(
                    request.StartAddress,
                    request.StartAddress,
                    request.EndAddress,
                    "开始扫描寄存器...",
                    nextAddress: request.StartAddress);

                await RunRegisterScanAsync(request, _operationCts!.Token);
            }
            catch (Exception ex)
            {
                ReportOperationError(ex);
            }
            finally
            {
                EndOperation();
            }
        }


    /// <summary>
    /// If nextAddress is past the end there is nothing left to read, so no resume is offered.
    /// Otherwise a copy of the session starting at nextAddress is stored and progress shows that
    /// address.
    /// </summary>
    private void PauseRegisterScan(RegisterScanSession session, int nextAddress)
    {
        if (nextAddress > session.EndAddress)
        {
            _pausedRegisterScan = null;
            return;
        }

        _pausedRegisterScan = session with { NextAddress = nextAddress };
        UpdateRegisterProgress(
            session.StartAddress,
            nextAddress,
            session.EndAddress,
            $"扫描已暂停，可从寄存器 {nextAddress} 继续。",
            nextAddress: nextAddress);
        Log($"寄存器扫描已暂停，下次从寄存器 {nextAddress} 继续。", false);
    }

    private void ReportIdScanStopped()
    {
        IdScanResultTextBlock.Text = $"ID扫描已停止，已保留 {DiscoveredDevicesListBox.Items.Count} 个 ID。";
        UpdateOperationStatus(OperationKind.IdScan, IdScanResultTextBlock.Text, false);
        Log(IdScanResultTextBlock.Text, false);
    }

    /// <summary>
    /// A one-register read that returns the full trace, so the scan can log TX/RX frames and tell
    /// the kinds of failure apart.
    /// </summary>
    private async Task<ModbusReadTraceResult> ReadRegisterWithTraceAsync(
        IModbusChannel channel,
        byte slaveId,
        ushort registerAddress,
        byte functionCode,
        CancellationToken cancellationToken)
    {
        return await channel.ReadRegistersAsync(slaveId, registerAddress, 1, functionCode, cancellationToken);
    }

    /// <summary>
    /// Turns a protocol error into a logged null, so one bad frame does not end an ID scan.
    /// Cancellation is rethrown so the caller stops. Any other exception, such as a failure to open
    /// the connection, ends the scan. All other results return the decoded response or null.
    /// </summary>
    private async Task<ModbusReadResponse?> TryReadRegisterAsync(
        IModbusChannel channel,
        byte slaveId,
        ushort registerAddress,
        byte functionCode,
        CancellationToken cancellationToken)
    {
        try
        {
            var traceResult = await channel.ReadRegistersAsync(slaveId, registerAddress, 1, functionCode, cancellationToken);
            if (traceResult.FailureKind == ModbusReadFailureKind.ProtocolError)
            {
                throw new ModbusProtocolException(traceResult.FailureMessage ?? "Invalid Modbus response.");
            }

            return traceResult.Response;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ModbusProtocolException ex)
        {
            Log($"ID {slaveId} 响应无效：{ex.Message}", false);
            return null;
        }
    }

    /// <summary>
    /// Serves both the ID scan and auto-detect. Cancellation is only seen between requests, so the
    /// request in flight finishes first.
    /// </summary>
    private void StopIdScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOperation is not OperationKind.IdScan and not OperationKind.AutoDetect)
        {
            Log("当前没有正在进行的 ID 扫描或参数探测。", false);
            return;
        }

        RequestStop("已请求停止 ID 扫描/探测。将在当前轮询结束后停止。");
    }

    /// <summary>
    /// The button is enabled only in RTU mode. Inputs are checked before the list is cleared, and a
    /// user stop shows as stopped rather than failed.
    /// </summary>
    private async void AutoDetectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBeginOperation(OperationKind.AutoDetect))
            {
                return;
            }

            try
            {
                var parameters = GetIdScanParameters();
                DiscoveredDevicesListBox.Items.Clear();
                IdScanResultTextBlock.Text = "正在扫描勾选的串口参数组合...";

                await AutoDetectCommunicationAsync(parameters, _operationCts!.Token);
            }
            catch (Exception ex)
            {
                IdScanResultTextBlock.Text = ex is OperationCanceledException
                    ? "参数探测已停止。"
                    : "参数探测失败: " + ex.Message;
                ReportOperationError(ex);
            }
            finally
            {
                EndOperation();
            }
        }

    /// <summary>
    /// The stop takes effect at the scan's next cancellation check, and the scan then pauses with
    /// its resume point stored.
    /// </summary>
    private void StopRegisterScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOperation != OperationKind.RegisterScan)
        {
            Log("当前没有正在进行的寄存器扫描。", false);
            return;
        }

        RequestStop("已请求停止寄存器扫描。将在当前寄存器轮询结束后暂停。");
    }

    /// <summary>
    /// The paused session is checked before a task starts, so nothing starts when there is nothing
    /// to resume. The scan continues with the channel and settings stored in the session, not the
    /// current inputs, and new results are appended to the existing ones.
    /// </summary>
    private async void ResumeRegisterScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pausedRegisterScan is null)
            {
                Log("没有可继续的寄存器扫描任务。", false);
                return;
            }

            if (!TryBeginOperation(OperationKind.RegisterScan))
            {
                return;
            }

            try
            {
                RegisterScanStatusTextBlock.Text = $"继续从寄存器 {_pausedRegisterScan.NextAddress} 扫描...";
                await RunRegisterScanAsync(_pausedRegisterScan, _operationCts!.Token);
            }
            catch (Exception ex)
            {
                ReportOperationError(ex);
            }
            finally
            {
                EndOperation();
            }
        }

    /// <summary>
    /// Clearing raises Reset, which also wipes the display rows and rules. Dropping the paused
    /// session disables Resume on the next UpdateUiState.
    /// </summary>
    private void ClearRegisterResultsButton_Click(object sender, RoutedEventArgs e)
    {
        _registerResults.Clear();
        _pausedRegisterScan = null;
        RegisterScanProgressBar.Value = 0;
        RegisterScanStatusTextBlock.Text = "寄存器结果已清空。";
        NextRegisterTextBlock.Text = "下一个寄存器: -";
        Log("寄存器结果已清空。", false);
        UpdateUiState();
    }

    /// <summary>
    /// Target, address and value are checked before sending; the value may be decimal or 0x hex and
    /// must be 0..65535. The frame is logged before the result is examined, so every attempt
    /// appears in the log. The result is then handled in order: cancelled, no reply (the write may
    /// still have happened), protocol error (thrown and shown as a failure), exception reply,
    /// success.
    /// </summary>
    private async void WriteRegisterButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBeginOperation(OperationKind.WriteRegister))
            {
                return;
            }

            try
            {
                var channel = BuildChannel();
                var slaveId = (byte)ParseRequiredInteger(GetCurrentTargetIdText(), "目标站号", 1, GetMaxTargetId());
                var registerAddress = ParseWordInput(WriteRegisterAddressTextBox.Text, "写入寄存器号");
                var registerValue = ParseWordInput(WriteRegisterValueTextBox.Text, "写入值");

                UpdateOperationStatus(OperationKind.WriteRegister, $"正在向站号 {slaveId} 的寄存器 {registerAddress} 写入值 {registerValue} ({FormatHex(registerValue)})。", true);
                WriteRegisterStatusTextBlock.Text = $"正在写入寄存器 {registerAddress}，值 {registerValue} ({FormatHex(registerValue)})...";

                    var traceResult = await channel.WriteSingleRegisterAsync(
                    slaveId,
                    registerAddress,
                    registerValue,
                    _operationCts!.Token);
                LogWriteRegisterFrame(registerAddress, registerValue, traceResult);

                    if (traceResult.FailureKind == ModbusReadFailureKind.Cancelled)
                    {
                        WriteRegisterStatusTextBlock.Text = traceResult.FailureMessage ?? "写入已停止；若请求已发送，结果请读取核对。";
                        UpdateOperationStatus(OperationKind.WriteRegister, WriteRegisterStatusTextBlock.Text, false);
                        Log(WriteRegisterStatusTextBlock.Text, false);
                        return;
                    }

                if (traceResult.FailureKind == ModbusReadFailureKind.NoResponse)
                {
                    var message = $"写入寄存器 {registerAddress} 无回复，不能确认是否写入成功，请读取核对。";
                    WriteRegisterStatusTextBlock.Text = message;
                    UpdateOperationStatus(OperationKind.WriteRegister, message, false);
                    Log(message);
                    return;
                }

                if (traceResult.FailureKind == ModbusReadFailureKind.ProtocolError)
                {
                    throw new ModbusProtocolException(traceResult.FailureMessage ?? "写入响应无效。");
                }

                if (traceResult.Response is { } errorResponse && !errorResponse.IsSuccess)
                {
                    var message = $"写入寄存器 {registerAddress} 返回异常码 0x{errorResponse.ExceptionCode:X2}。";
                    WriteRegisterStatusTextBlock.Text = message;
                    UpdateOperationStatus(OperationKind.WriteRegister, message, false);
                    Log(message, false);
                    return;
                }

                var response = traceResult.Response ?? throw new InvalidOperationException("写入响应为空。");
                // The success text shows the address and value from the device's echo, not the
                // typed input.
                var successMessage = $"写入成功: 寄存器 {response.Address} = {response.Value} ({FormatHex(response.Value)})。";
                WriteRegisterStatusTextBlock.Text = successMessage;
                UpdateOperationStatus(OperationKind.WriteRegister, successMessage, false);
                Log(successMessage);
            }
            catch (Exception ex)
            {
                WriteRegisterStatusTextBlock.Text = ex is OperationCanceledException ? "写入已停止。" : "写入失败: " + ex.Message;
                ReportOperationError(ex);
            }
            finally
            {
                EndOperation();
            }
        }

    /// <summary>
    /// Creates a new wrapper around the shared master for each task. The RTU path reads the serial
    /// inputs and the CRC swap box. Bad input throws InvalidOperationException before any traffic.
    /// </summary>
    private IModbusChannel BuildChannel()
        => _connectionMode == ConnectionMode.Tcp
            ? new TcpChannel(GetTcpConnectionSettings(), _tcpMaster)
            : new RtuChannel(GetConnectionSettings(), _modbusMaster, SwapCrcBytesCheckBox.IsChecked == true);

    private string GetCurrentTargetIdText()
        => _connectionMode == ConnectionMode.Tcp ? TcpTargetUnitTextBox.Text : TargetSlaveIdTextBox.Text;

    /// <summary>
    /// A blank host becomes 127.0.0.1. The port must be 1..65535 and the timeout 50..10000 ms. The
    /// summary is refreshed as a side effect.
    /// </summary>
    private TcpConnectionSettings GetTcpConnectionSettings()
    {
        var host = string.IsNullOrWhiteSpace(TcpHostTextBox.Text) ? "127.0.0.1" : TcpHostTextBox.Text.Trim();
        var port = ParseRequiredInteger(TcpPortTextBox.Text, "TCP 端口", 1, 65535);
        var timeout = ParseRequiredInteger(TcpTimeoutTextBox.Text, "TCP 超时", 50, 10000);
        UpdateConnectionSummary(includeMasterNote: true);
        return new TcpConnectionSettings(host, port, timeout);
    }

    /// <summary>
    /// Refuses while any task is running. The new token and completion source must exist before the
    /// caller awaits, because the Stop buttons and OnClosing use them.
    /// </summary>
    private bool TryBeginOperation(OperationKind operationKind)
    {
        if (_currentOperation != OperationKind.None)
        {
            Log("已有任务正在运行，请先停止当前任务。", false);
            return false;
        }

        _operationCts = new CancellationTokenSource();
        _operationCompletion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _currentOperation = operationKind;
        UpdateOperationStatus(operationKind, "任务已启动。", true);
        UpdateUiState();
        return true;
    }

    /// <summary>
    /// Disposing the source and setting it to null makes later Stop clicks do nothing. Completing
    /// the completion source lets a waiting OnClosing go on. The detail status line keeps the
    /// task's last message.
    /// </summary>
    private void EndOperation()
    {
        _operationCts?.Dispose();
        _operationCts = null;
        _currentOperation = OperationKind.None;
        _operationCompletion?.TrySetResult();
        _operationCompletion = null;
        UpdateUiState();

        if (CurrentOperationTextBlock.Text != "空闲")
        {
            CurrentOperationTextBlock.Text = "空闲";
        }
    }

    /// <summary>
    /// Only signals cancellation; each task checks the token and reports its own stop.
    /// </summary>
    private void RequestStop(string message)
    {
        _operationCts?.Cancel();
        UpdateOperationStatus(_currentOperation, message, false);
        Log(message, false);
    }

    /// <summary>
    /// A cancellation shows as stopped and is not logged. Other errors show their message and are
    /// logged as important.
    /// </summary>
    private void ReportOperationError(Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            UpdateOperationStatus(_currentOperation, "任务已停止。", false);
            return;
        }

        var message = exception.Message;
        UpdateOperationStatus(_currentOperation, "任务失败: " + message, false);
        Log("任务失败: " + message);
    }

    /// <summary>
    /// Start buttons and inputs need the window to be idle. Serial controls also need RTU mode and
    /// TCP controls need TCP mode. Resume needs both idle and a paused session. Each Stop button is
    /// enabled only while its own kind of task runs.
    /// </summary>
    private void UpdateUiState()
    {
        var busy = _currentOperation != OperationKind.None;
        var isIdScanRunning = _currentOperation is OperationKind.IdScan or OperationKind.AutoDetect;
        var isRegisterScanRunning = _currentOperation == OperationKind.RegisterScan;
        var rtu = _connectionMode == ConnectionMode.Rtu;

        StartIdScanButton.IsEnabled = !busy;
        AutoDetectButton.IsEnabled = !busy && rtu;
        AutoDetectButton.ToolTip = rtu ? "使用只读请求探测勾选的参数。勾选“扫完整个范围”后，找到设备也会继续探测。" : "仅 RTU 支持自动探测";
        StartRegisterScanButton.IsEnabled = !busy;
        WriteRegisterButton.IsEnabled = !busy;
        FunctionRequestPanel.IsEnabled = !busy;
        StopFunctionButton.IsEnabled = _currentOperation == OperationKind.FunctionRequest;
        SerialScanOptionsGroup.IsEnabled = !busy && rtu;
        ModeRtuButton.IsEnabled = !busy;
        ModeTcpButton.IsEnabled = !busy;
        ResumeRegisterScanButton.IsEnabled = !busy && _pausedRegisterScan is not null;
        StopIdScanButton.IsEnabled = isIdScanRunning;
        StopRegisterScanButton.IsEnabled = isRegisterScanRunning;
        var serialSettingsEnabled = !busy && rtu;
        PortComboBox.IsEnabled = serialSettingsEnabled;
        BaudRateComboBox.IsEnabled = serialSettingsEnabled;
        ParityComboBox.IsEnabled = serialSettingsEnabled;
        StopBitsComboBox.IsEnabled = serialSettingsEnabled;
        DataBitsComboBox.IsEnabled = serialSettingsEnabled;
        TimeoutTextBox.IsEnabled = serialSettingsEnabled;
        MasterIdTextBox.IsEnabled = serialSettingsEnabled;
        TargetSlaveIdTextBox.IsEnabled = serialSettingsEnabled;
        SwapCrcBytesCheckBox.IsEnabled = serialSettingsEnabled;
        RefreshPortsButton.IsEnabled = serialSettingsEnabled;
        ClosePortButton.IsEnabled = serialSettingsEnabled;
        var tcpSettingsEnabled = !busy && !rtu;
        TcpHostTextBox.IsEnabled = tcpSettingsEnabled;
        TcpPortTextBox.IsEnabled = tcpSettingsEnabled;
        TcpTimeoutTextBox.IsEnabled = tcpSettingsEnabled;
        TcpTargetUnitTextBox.IsEnabled = tcpSettingsEnabled;
        TcpDisconnectButton.IsEnabled = tcpSettingsEnabled;
        IdScanStartTextBox.IsEnabled = !busy;
        IdScanEndTextBox.IsEnabled = !busy;
        ScanFullIdRangeCheckBox.IsEnabled = !busy;
        IdProbeRegisterTextBox.IsEnabled = !busy;
        IdScanFunctionCodeComboBox.IsEnabled = !busy;
        RegisterScanStartTextBox.IsEnabled = !busy;
        RegisterScanEndTextBox.IsEnabled = !busy;
        RegisterFunctionCodeComboBox.IsEnabled = !busy;
        WriteRegisterAddressTextBox.IsEnabled = !busy;
        WriteRegisterValueTextBox.IsEnabled = !busy;
        ClearRegisterResultsButton.IsEnabled = !busy;
    }

    /// <summary>
    /// The headline changes only when updateHeadline is true; the detail line is always replaced.
    /// </summary>
    private void UpdateOperationStatus(OperationKind operationKind, string message, bool updateHeadline)
    {
        if (updateHeadline)
        {
            CurrentOperationTextBlock.Text = operationKind switch
            {
                OperationKind.IdScan => "正在扫描设备 ID",
                OperationKind.AutoDetect => "正在自动探测串口参数",
                OperationKind.RegisterScan => "正在搜索寄存器",
                OperationKind.WriteRegister => "正在写入寄存器",
                OperationKind.FunctionRequest => "正在执行功能请求",
                _ => "空闲"
            };
        }

        OperationStatusTextBlock.Text = message;
    }

    private void UpdateConnectionSummary(string? customMessage = null, bool includeMasterNote = true)
    {
        if (_connectionMode == ConnectionMode.Tcp)
        {
            UpdateTcpConnectionSummary(customMessage);
            return;
        }

        UpdateRtuConnectionSummary(customMessage, includeMasterNote);
    }

    /// <summary>
    /// A non-empty custom message replaces the computed text. Otherwise it shows port, baud, a
    /// compact format such as 8N1, target id and CRC byte order. The master id is appended only
    /// when includeMasterNote is true and is used nowhere else in this class.
    /// </summary>
    private void UpdateRtuConnectionSummary(string? customMessage, bool includeMasterNote)
    {
        if (!string.IsNullOrWhiteSpace(customMessage))
        {
            ConnectionSummaryTextBlock.Text = customMessage;
            return;
        }

        var port = PortComboBox.SelectedItem as string ?? "未选择";
        var baud = string.IsNullOrWhiteSpace(BaudRateComboBox.Text) ? "-" : BaudRateComboBox.Text.Trim();
        var parity = ParityComboBox.SelectedItem as string ?? Parity.None.ToString();
        var stopBits = StopBitsComboBox.SelectedItem as string ?? StopBits.One.ToString();
        var dataBits = DataBitsComboBox.SelectedItem as string ?? "8";
        var masterId = MasterIdTextBox.Text.Trim();
        var targetId = TargetSlaveIdTextBox.Text.Trim();
        var order = SwapCrcBytesCheckBox.IsChecked == true ? "交换 CRC 高低位" : "标准 CRC 顺序";
        ConnectionSummaryTextBlock.Text =
            $"当前设置: {port} / {baud}bps / {dataBits}{parity[0]}{FormatStopBitsForSummary(stopBits)} / 目标站号 {targetId} / {order}" +
            (includeMasterNote ? $" / 主机ID {masterId}（仅本机记录）" : string.Empty);
    }

    /// <summary>
    /// Blank fields are shown with their defaults; nothing is validated here.
    /// </summary>
    private void UpdateTcpConnectionSummary(string? customMessage)
    {
        if (!string.IsNullOrWhiteSpace(customMessage))
        {
            TcpConnectionSummaryTextBlock.Text = customMessage;
            return;
        }

        var host = string.IsNullOrWhiteSpace(TcpHostTextBox.Text) ? "127.0.0.1" : TcpHostTextBox.Text.Trim();
        var port = string.IsNullOrWhiteSpace(TcpPortTextBox.Text) ? "502" : TcpPortTextBox.Text.Trim();
        var timeout = string.IsNullOrWhiteSpace(TcpTimeoutTextBox.Text) ? "500" : TcpTimeoutTextBox.Text.Trim();
        var unit = string.IsNullOrWhiteSpace(TcpTargetUnitTextBox.Text) ? "1" : TcpTargetUnitTextBox.Text.Trim();
        TcpConnectionSummaryTextBlock.Text =
            $"当前设置: TCP {host}:{port} / 超时 {timeout}ms / 目标单元 {unit}";
    }

    /// <summary>
    /// Percent = (current - start) / (end - start) * 100, clamped to 0..100. Example: start 0, end
    /// 200, current 50 gives 25. When the range is a single address the bar shows 0, or 100 once
    /// complete. The next-register text never goes past the end address.
    /// </summary>
    private void UpdateRegisterProgress(
        int startAddress,
        int currentAddress,
        int endAddress,
        string message,
        bool complete = false,
        int? nextAddress = null)
    {
        var progress = endAddress <= startAddress
            ? (complete ? 100d : 0d)
            : ((currentAddress - startAddress) / (double)(endAddress - startAddress)) * 100d;

        progress = Math.Clamp(progress, 0, 100);
        RegisterScanProgressBar.Value = progress;
        RegisterScanStatusTextBlock.Text = message;
        NextRegisterTextBlock.Text = complete
            ? "下一个寄存器: -"
            : $"下一个寄存器: {Math.Min(nextAddress ?? currentAddress, endAddress)}";

        UpdateUiState();
    }

    private void ApplyConnectionSettingsToUi(SerialConnectionSettings connection)
    {
        _preferredPortName = connection.PortName;
        PortComboBox.SelectedItem = connection.PortName;
        BaudRateComboBox.Text = connection.BaudRate.ToString();
        ParityComboBox.SelectedItem = connection.Parity.ToString();
        DataBitsComboBox.SelectedItem = connection.DataBits.ToString();
        StopBitsComboBox.SelectedItem = connection.StopBits.ToString();
        TimeoutTextBox.Text = connection.TimeoutMilliseconds.ToString();
        UpdateConnectionSummary(includeMasterNote: true);
    }

    /// <summary>
    /// A failed load falls back to defaults and is logged, so startup goes on.
    /// </summary>
    private void LoadSavedSettings()
    {
        try
        {
            var settings = _settingsStore.Load();
            _preferredPortName = settings.PreferredPortName;
            _loadedSettings = settings;
        }
        catch (Exception ex)
        {
            _loadedSettings = new();
            _preferredPortName = null;
            Log("加载历史设置失败: " + ex.Message, false);
        }
    }

    /// <summary>
    /// The flag blocks saves while controls are filled and is cleared in finally even if a step
    /// throws. Blank saved text falls back to the defaults through NormalizeText.
    /// </summary>
    private void ApplySavedSettings()
    {
        _isApplyingSettings = true;
        try
        {
            SelectPortIfAvailable(_loadedSettings.PreferredPortName);
            BaudRateComboBox.Text = NormalizeText(_loadedSettings.BaudRate, "9600");
            SelectComboBoxItem(ParityComboBox, NormalizeText(_loadedSettings.Parity, Parity.None.ToString()));
            SelectComboBoxItem(StopBitsComboBox, NormalizeText(_loadedSettings.StopBits, StopBits.One.ToString()));
            SelectComboBoxItem(DataBitsComboBox, NormalizeText(_loadedSettings.DataBits, "8"));
            TimeoutTextBox.Text = NormalizeText(_loadedSettings.Timeout, "180");
            MasterIdTextBox.Text = NormalizeText(_loadedSettings.MasterId, "1");
            TargetSlaveIdTextBox.Text = NormalizeText(_loadedSettings.TargetSlaveId, "1");
            SwapCrcBytesCheckBox.IsChecked = _loadedSettings.SwapCrcBytes;
            // Saved custom rates are filtered to 1..4,000,000, with duplicates and built-in rates
            // dropped. They are added unchecked before RestoreScanOptions runs, so their saved
            // checks find a box.
            var builtIn = ScanBaudRateOptions.ToHashSet();
            foreach (var baud in (_loadedSettings.ExtraScanBaudRates ?? Array.Empty<int>()).Where(b => b >= 1 && b <= 4_000_000).Distinct())
                if (!builtIn.Contains(baud)) AddScanOption(ScanBaudRatesPanel, baud, baud.ToString(), false);
            RestoreScanOptions(ScanBaudRatesPanel, _loadedSettings.ScanBaudRates);
            RestoreScanOptions(ScanDataBitsPanel, _loadedSettings.ScanDataBits);
            RestoreScanOptions(ScanParitiesPanel, _loadedSettings.ScanParities);
            RestoreScanOptions(ScanStopBitsPanel, _loadedSettings.ScanStopBits);
            IdScanStartTextBox.Text = NormalizeText(_loadedSettings.IdScanStart, "1");
            IdScanEndTextBox.Text = NormalizeText(_loadedSettings.IdScanEnd, "247");
            ScanFullIdRangeCheckBox.IsChecked = _loadedSettings.ScanFullIdRange;
            IdProbeRegisterTextBox.Text = NormalizeText(_loadedSettings.IdProbeRegister, "0");
            SelectFunctionCodeByValue(IdScanFunctionCodeComboBox, _loadedSettings.IdScanFunctionCode, 3);
            RegisterScanStartTextBox.Text = NormalizeText(_loadedSettings.RegisterScanStart, "0");
            RegisterScanEndTextBox.Text = NormalizeText(_loadedSettings.RegisterScanEnd, ushort.MaxValue.ToString());
            SelectFunctionCodeByValue(RegisterFunctionCodeComboBox, _loadedSettings.RegisterFunctionCode, 3);
            WriteRegisterAddressTextBox.Text = NormalizeText(_loadedSettings.WriteRegisterAddress, "0");
            WriteRegisterValueTextBox.Text = NormalizeText(_loadedSettings.WriteRegisterValue, "0");
            TcpHostTextBox.Text = NormalizeText(_loadedSettings.TcpHost, "127.0.0.1");
            TcpPortTextBox.Text = NormalizeText(_loadedSettings.TcpPort, "502");
            TcpTimeoutTextBox.Text = NormalizeText(_loadedSettings.TcpTimeout, "500");
            TcpTargetUnitTextBox.Text = NormalizeText(_loadedSettings.TcpTargetUnit, "1");
        }
        finally
        {
            _isApplyingSettings = false;
        }

        // These controls are set after the flag is cleared. Their change handlers are attached
        // later in InitializeSettingsPersistence, so this still schedules no save.
        RegisterDisplayFormatComboBox.ItemsSource = RegisterValueFormatter.Formats;
        RegisterDisplayFormatComboBox.SelectedItem = RegisterValueFormatter.Formats.FirstOrDefault(f => f.Id == _loadedSettings.RegisterDisplayFormat)
            ?? RegisterValueFormatter.Formats[0];
        RegisterByteOrderComboBox.SelectedIndex = _loadedSettings.RegisterByteOrder;
        RegisterCustomOrderTextBox.Text = _loadedSettings.RegisterCustomOrder;
        RefreshRegisterDisplay();
    }

    /// <summary>
    /// Because the baud combo is editable, typing comes through the routed TextChanged event of its
    /// inner text box, which AddHandler catches. The display-option controls use
    /// RegisterDisplayOptionsChanged, which saves but does not reformat the grid.
    /// </summary>
    private void InitializeSettingsPersistence()
    {
        _settingsSaveTimer.Tick += SettingsSaveTimer_Tick;
        PortComboBox.SelectionChanged += SettingsSelectionChanged;
        BaudRateComboBox.SelectionChanged += SettingsSelectionChanged;
        BaudRateComboBox.LostFocus += SettingsControlLostFocus;
        BaudRateComboBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(SettingsTextChanged));
        ParityComboBox.SelectionChanged += SettingsSelectionChanged;
        StopBitsComboBox.SelectionChanged += SettingsSelectionChanged;
        DataBitsComboBox.SelectionChanged += SettingsSelectionChanged;
        TimeoutTextBox.TextChanged += SettingsTextChanged;
        MasterIdTextBox.TextChanged += SettingsTextChanged;
        TargetSlaveIdTextBox.TextChanged += SettingsTextChanged;
        SwapCrcBytesCheckBox.Checked += SettingsToggleChanged;
        SwapCrcBytesCheckBox.Unchecked += SettingsToggleChanged;
        IdScanStartTextBox.TextChanged += SettingsTextChanged;
        IdScanEndTextBox.TextChanged += SettingsTextChanged;
        ScanFullIdRangeCheckBox.Checked += SettingsToggleChanged;
        ScanFullIdRangeCheckBox.Unchecked += SettingsToggleChanged;
        IdProbeRegisterTextBox.TextChanged += SettingsTextChanged;
        IdScanFunctionCodeComboBox.SelectionChanged += SettingsSelectionChanged;
        RegisterScanStartTextBox.TextChanged += SettingsTextChanged;
        RegisterScanEndTextBox.TextChanged += SettingsTextChanged;
        RegisterFunctionCodeComboBox.SelectionChanged += SettingsSelectionChanged;
        WriteRegisterAddressTextBox.TextChanged += SettingsTextChanged;
        WriteRegisterValueTextBox.TextChanged += SettingsTextChanged;
        RegisterDisplayFormatComboBox.SelectionChanged += RegisterDisplayOptionsChanged;
        RegisterByteOrderComboBox.SelectionChanged += RegisterDisplayOptionsChanged;
        RegisterCustomOrderTextBox.TextChanged += RegisterDisplayOptionsChanged;
        TcpHostTextBox.TextChanged += SettingsTextChanged;
        TcpPortTextBox.TextChanged += SettingsTextChanged;
        TcpTimeoutTextBox.TextChanged += SettingsTextChanged;
        TcpTargetUnitTextBox.TextChanged += SettingsTextChanged;
    }

    private void SettingsSaveTimer_Tick(object? sender, EventArgs e)
    {
        SaveSettingsNow();
    }

    private void SettingsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        HandleSettingsChanged(sender);
    }

    private void SettingsControlLostFocus(object sender, RoutedEventArgs e)
    {
        HandleSettingsChanged(sender);
    }

    private void SettingsTextChanged(object sender, TextChangedEventArgs e)
    {
        HandleSettingsChanged(sender);
    }

    private void SettingsToggleChanged(object sender, RoutedEventArgs e)
    {
        HandleSettingsChanged(sender);
    }

    /// <summary>
    /// The remembered port changes only when a string is selected, so RefreshPorts clearing the
    /// selection keeps the old name.
    /// </summary>
    private void HandleSettingsChanged(object? sender)
    {
        if (_isApplyingSettings)
        {
            return;
        }

        if (ReferenceEquals(sender, PortComboBox) && PortComboBox.SelectedItem is string selectedPort)
        {
            _preferredPortName = selectedPort;
        }

        UpdateConnectionSummary(includeMasterNote: true);
        ScheduleSettingsSave();
    }

    /// <summary>
    /// Stop then Start restarts the interval. Example: edits at 0, 200 and 400 ms give one save at
    /// about 750 ms.
    /// </summary>
    private void ScheduleSettingsSave()
    {
        if (_isApplyingSettings)
        {
            return;
        }

        _settingsSaveTimer.Stop();
        _settingsSaveTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first keeps a pending tick from saving again. A failure is logged only
    /// when its message differs from the last one, and a successful save clears that memory.
    /// </summary>
    private void SaveSettingsNow()
    {
        _settingsSaveTimer.Stop();

        try
        {
            _settingsStore.Save(CaptureSettings());
            _lastSettingsError = null;
        }
        catch (Exception ex)
        {
            if (_lastSettingsError != ex.Message)
            {
                _lastSettingsError = ex.Message;
                Log("保存设置失败: " + ex.Message, false);
            }
        }
    }

    /// <summary>
    /// Snapshot of the controls, with defaults in place of blanks. If no port is selected the
    /// remembered name is saved, so a device that is unplugged keeps its entry. ExtraScanBaudRates
    /// lists every custom rate box, checked or not.
    /// </summary>
    private MainWindowSettings CaptureSettings() => new()
    {
        PreferredPortName = PortComboBox.SelectedItem as string ?? _preferredPortName,
        BaudRate = NormalizeText(BaudRateComboBox.Text, "9600"),
        Parity = NormalizeText(ParityComboBox.SelectedItem as string, Parity.None.ToString()),
        StopBits = NormalizeText(StopBitsComboBox.SelectedItem as string, StopBits.One.ToString()),
        DataBits = NormalizeText(DataBitsComboBox.SelectedItem as string, "8"),
        Timeout = NormalizeText(TimeoutTextBox.Text, "180"),
        MasterId = NormalizeText(MasterIdTextBox.Text, "1"),
        TargetSlaveId = NormalizeText(TargetSlaveIdTextBox.Text, "1"),
        SwapCrcBytes = SwapCrcBytesCheckBox.IsChecked == true,
        ScanBaudRates = SelectedScanOptions<int>(ScanBaudRatesPanel),
        ExtraScanBaudRates = ScanBaudRatesPanel.Children.OfType<CheckBox>().Select(c => (int)c.Tag!).Where(b => !ScanBaudRateOptions.Contains(b)).ToArray(),
        ScanDataBits = SelectedScanOptions<int>(ScanDataBitsPanel),
        ScanParities = SelectedScanOptions<Parity>(ScanParitiesPanel).Select(p => p.ToString()).ToArray(),
        ScanStopBits = SelectedScanOptions<StopBits>(ScanStopBitsPanel).Select(s => s.ToString()).ToArray(),
        IdScanStart = NormalizeText(IdScanStartTextBox.Text, "1"),
        IdScanEnd = NormalizeText(IdScanEndTextBox.Text, "247"),
        ScanFullIdRange = ScanFullIdRangeCheckBox.IsChecked == true,
        RegisterDisplayFormat = (RegisterDisplayFormatComboBox.SelectedItem as RegisterDisplayFormat)?.Id ?? "u16",
        RegisterByteOrder = RegisterByteOrderComboBox.SelectedIndex,
        RegisterCustomOrder = RegisterCustomOrderTextBox.Text,
        IdProbeRegister = NormalizeText(IdProbeRegisterTextBox.Text, "0"),
        IdScanFunctionCode = GetSelectedFunctionCodeOrDefault(IdScanFunctionCodeComboBox, 3),
        RegisterScanStart = NormalizeText(RegisterScanStartTextBox.Text, "0"),
        RegisterScanEnd = NormalizeText(RegisterScanEndTextBox.Text, ushort.MaxValue.ToString()),
        RegisterFunctionCode = GetSelectedFunctionCodeOrDefault(RegisterFunctionCodeComboBox, 3),
        WriteRegisterAddress = NormalizeText(WriteRegisterAddressTextBox.Text, "0"),
        WriteRegisterValue = NormalizeText(WriteRegisterValueTextBox.Text, "0"),
        TcpHost = NormalizeText(TcpHostTextBox.Text, "127.0.0.1"),
        TcpPort = NormalizeText(TcpPortTextBox.Text, "502"),
        TcpTimeout = NormalizeText(TcpTimeoutTextBox.Text, "500"),
        TcpTargetUnit = NormalizeText(TcpTargetUnitTextBox.Text, "1")
    };

    /// <summary>
    /// Selects only an exact match in the port list; otherwise the current selection stays.
    /// </summary>
    private void SelectPortIfAvailable(string? portName)
    {
        if (!string.IsNullOrWhiteSpace(portName) && PortComboBox.Items.Contains(portName))
        {
            PortComboBox.SelectedItem = portName;
        }
    }

    /// <summary>
    /// Text match ignoring case; with no match the first item is chosen.
    /// </summary>
    private static void SelectComboBoxItem(ComboBox comboBox, string expectedText)
    {
        foreach (var item in comboBox.Items)
        {
            if (string.Equals(item?.ToString(), expectedText, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        if (comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Matches the number in each item's Tag, then tries the fallback code, then the first item.
    /// Example: a saved code of 5 that is not listed falls back to 3.
    /// </summary>
    private static void SelectFunctionCodeByValue(ComboBox comboBox, byte functionCode, byte fallbackFunctionCode)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string text && byte.TryParse(text, out var parsed) && parsed == functionCode)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string text && byte.TryParse(text, out var parsed) && parsed == fallbackFunctionCode)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        if (comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Unlike GetSelectedFunctionCode, this never throws, so saving works even with no selection.
    /// </summary>
    private static byte GetSelectedFunctionCodeOrDefault(ComboBox comboBox, byte fallbackFunctionCode)
    {
        if (comboBox.SelectedItem is ComboBoxItem item &&
            item.Tag is string text &&
            byte.TryParse(text, out var parsed))
        {
            return parsed;
        }

        return fallbackFunctionCode;
    }

    private static string NormalizeText(string? value, string fallbackValue)
        => string.IsNullOrWhiteSpace(value) ? fallbackValue : value.Trim();

    /// <summary>
    /// Checks each field in turn and throws InvalidOperationException naming the first bad one.
    /// Baud must be 1..4,000,000, data bits 5..8 and timeout 50..5000 ms; parity and stop bits must
    /// be enum names.
    /// </summary>
    private SerialConnectionSettings GetConnectionSettings()
    {
        var portName = GetSelectedPortName();
        var baudRate = ParseRequiredInteger(BaudRateComboBox.Text, "波特率", 1, 4000000);
        var parity = ParseEnum<Parity>(ParityComboBox.SelectedItem as string, "校验位");
        var dataBits = ParseRequiredInteger(DataBitsComboBox.SelectedItem as string, "数据位", 5, 8);
        var stopBits = ParseEnum<StopBits>(StopBitsComboBox.SelectedItem as string, "停止位");
        var timeout = GetTimeoutMilliseconds();
        UpdateConnectionSummary(includeMasterNote: true);
        return new SerialConnectionSettings(
            portName,
            baudRate,
            parity,
            dataBits,
            stopBits,
            timeout);
    }

    private string GetSelectedPortName()
    {
        if (PortComboBox.SelectedItem is not string portName || string.IsNullOrWhiteSpace(portName))
        {
            throw new InvalidOperationException("请先选择串口。");
        }

        return portName;
    }

    private int GetTimeoutMilliseconds()
    {
        return ParseRequiredInteger(TimeoutTextBox.Text, "超时", 50, 5000);
    }

    /// <summary>
    /// Ids must be 1..247 in both modes, the end must not be below the start, and the probe
    /// register must be 0..65535.
    /// </summary>
    private IdScanParameters GetIdScanParameters()
    {
        var start = ParseRequiredInteger(IdScanStartTextBox.Text, "扫描起始 ID", 1, 247);
        var end = ParseRequiredInteger(IdScanEndTextBox.Text, "扫描结束 ID", 1, 247);
        if (end < start)
        {
            throw new InvalidOperationException("ID 扫描结束值不能小于起始值。");
        }

        var probeRegister = ParseRequiredInteger(IdProbeRegisterTextBox.Text, "探测寄存器号", ushort.MinValue, ushort.MaxValue);
        var functionCode = GetSelectedFunctionCode(IdScanFunctionCodeComboBox, "ID 扫描功能码");
        return new IdScanParameters(start, end, (ushort)probeRegister, functionCode, ScanFullIdRangeCheckBox.IsChecked == true);
    }

    /// <summary>
    /// The channel is built first, so bad connection input is reported before a bad register range.
    /// The CRC swap flag counts only in RTU mode.
    /// </summary>
    private RegisterScanSession BuildRegisterScanRequest()
    {
        var channel = BuildChannel();
        var targetId = ParseRequiredInteger(GetCurrentTargetIdText(), "目标站号", 1, GetMaxTargetId());
        var start = ParseRequiredInteger(RegisterScanStartTextBox.Text, "扫描起始寄存器", ushort.MinValue, ushort.MaxValue);
        var end = ParseRequiredInteger(RegisterScanEndTextBox.Text, "扫描结束寄存器", ushort.MinValue, ushort.MaxValue);

        if (end < start)
        {
            throw new InvalidOperationException("寄存器扫描结束值不能小于起始值。");
        }

        var functionCode = GetSelectedFunctionCode(RegisterFunctionCodeComboBox, "寄存器扫描功能码");

        var swapCrcBytes = _connectionMode == ConnectionMode.Rtu && SwapCrcBytesCheckBox.IsChecked == true;

        return new RegisterScanSession(
            channel,
            (byte)targetId,
            functionCode,
            start,
            end,
            NextAddress: start,
            SwapCrcBytes: swapCrcBytes);
    }

    private static byte GetSelectedFunctionCode(ComboBox comboBox, string fieldName)
    {
        if (comboBox.SelectedItem is ComboBoxItem item &&
            item.Tag is string text &&
            byte.TryParse(text, out var functionCode))
        {
            return functionCode;
        }

        throw new InvalidOperationException($"请先选择{fieldName}。");
    }

    /// <summary>
    /// Parses with the current culture and checks bounds, both inclusive. Null or blank text fails
    /// the parse and gives the "not a number" error.
    /// </summary>
    private static int ParseRequiredInteger(string? text, string fieldName, int minValue, int maxValue)
    {
        if (!int.TryParse(text?.Trim(), out var value))
        {
            throw new InvalidOperationException($"{fieldName} 不是有效数字。");
        }

        if (value < minValue || value > maxValue)
        {
            throw new InvalidOperationException($"{fieldName} 必须在 {minValue} 到 {maxValue} 之间。");
        }

        return value;
    }

    /// <summary>
    /// A 0x prefix means hex, otherwise invariant decimal; the result must be 0..65535. Example:
    /// "0x1F" gives 31, "-1" fails the range check, and "0x" alone fails as hex.
    /// </summary>
    private static ushort ParseWordInput(string? text, string fieldName)
    {
        var trimmed = text?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new InvalidOperationException($"{fieldName} 不能为空。");
        }

        int value;
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(trimmed[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                throw new InvalidOperationException($"{fieldName} 不是有效的十六进制数。");
            }
        }
        else if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            throw new InvalidOperationException($"{fieldName} 不是有效数字。");
        }

        if (value is < 0 or > ushort.MaxValue)
        {
            throw new InvalidOperationException($"{fieldName} 必须在 0 到 65535 之间。");
        }

        return (ushort)value;
    }

    /// <summary>
    /// Enum.TryParse is case-sensitive here and also accepts numeric strings; the combos hold exact
    /// enum names.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? text, string fieldName) where TEnum : struct, Enum
    {
        if (!Enum.TryParse<TEnum>(text, out var value))
        {
            throw new InvalidOperationException($"{fieldName} 无效。");
        }

        return value;
    }

    /// <summary>
    /// Each line is timestamped to the millisecond and marked "*" when important or "-" otherwise.
    /// At most 2000 lines are kept. Below the limit the line is appended; past it the oldest line
    /// is dropped and the whole text is rebuilt, so from then on every new line rebuilds the box.
    /// </summary>
    private void Log(string message, bool markAsImportant = true)
    {
        var marker = markAsImportant ? "*" : "-";
        var line = $"{DateTime.Now:HH:mm:ss.fff} {marker} {message}";

        _logEntries.Add(line);
        if (_logEntries.Count > 2000)
        {
            _logEntries.RemoveAt(0);
            LogTextBox.Text = string.Join(Environment.NewLine, _logEntries);
        }
        else
        {
            if (!string.IsNullOrEmpty(LogTextBox.Text))
            {
                LogTextBox.AppendText(Environment.NewLine);
            }

            LogTextBox.AppendText(line);
        }

        LogTextBox.ScrollToEnd();
        UpdateLogCopyButtonsState();
    }

    private void CopySelectedLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(LogTextBox.SelectedText))
        {
            Clipboard.SetText(LogTextBox.SelectedText);
        }
    }

    private void CopyAllLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(LogTextBox.Text))
        {
            Clipboard.SetText(LogTextBox.Text);
        }
    }

    /// <summary>
    /// Selects every row and runs the grid's Copy command; the grid style leaves headers out. A
    /// busy clipboard raises ExternalException, which is logged instead of crashing.
    /// </summary>
    private void CopyAllRegisterResultsButton_Click(object sender, RoutedEventArgs e)
    {
        if (RegisterResultsDataGrid.Items.Count == 0)
        {
            Log("没有可复制的寄存器结果。", false);
            return;
        }

        RegisterResultsDataGrid.SelectAll();
        try
        {
            ApplicationCommands.Copy.Execute(null, RegisterResultsDataGrid);
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            Log("复制寄存器结果失败，剪贴板可能正被其他程序占用：" + ex.Message);
        }
    }

    /// <summary>
    /// Reset comes from Clear and wipes every derived collection and all per-address rules. Added
    /// rows are stored in the raw map (a newer read replaces an older one) and their display group
    /// is rebuilt.
    /// </summary>
    private void RegisterResults_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            _rawRegisters.Clear();
            _displayResults.Clear();
            _displayRowIndexes.Clear();
            _registerDisplayOverrides.Clear();
            RegisterDisplayStatusTextBlock.Text = "已清空结果及本轮地址格式设置。请选中一行设置格式，其他地址不受影响。";
            return;
        }

        if (e.NewItems is null) return;
        foreach (RegisterScanResult row in e.NewItems)
        {
            _rawRegisters[(row.FunctionCode, row.Address)] = row;
            UpdateDisplayGroup(row);
        }
    }

    /// <summary>
    /// When a rule is found, the row is keyed and formatted from the rule's start address, so a
    /// register inside a multi-register group updates that group's row instead of adding its own.
    /// With no rule the first format applies to the single register. The byte count is Words * 2; a
    /// 2-word format works on 4 bytes.
    /// </summary>
    private void UpdateDisplayGroup(RegisterScanResult row)
    {
        var rule = _registerDisplayOverrides.Find(row.FunctionCode, row.Address);
        var startAddress = rule?.Address ?? row.Address;
        var format = rule?.Format ?? RegisterValueFormatter.Formats[0];
        var order = RegisterValueFormatter.ByteOrder(format.Words * 2, rule?.ByteOrder ?? 0, rule?.CustomOrder ?? "");
        var display = RegisterValueFormatter.Format(startAddress, row.FunctionCode,
            _rawRegisters, format, order, _displayEnd);
        var key = (row.FunctionCode, startAddress);
        // Replaces the existing row in place, or appends it and records its index.
        if (_displayRowIndexes.TryGetValue(key, out var index)) _displayResults[index] = display;
        else { _displayRowIndexes[key] = _displayResults.Count; _displayResults.Add(display); }
    }

    /// <summary>
    /// Only marks the choice as pending and schedules a save; the grid changes when Apply is
    /// clicked. Events raised during restore or by this code's own updates are ignored.
    /// </summary>
    private void RegisterDisplayOptionsChanged(object sender, RoutedEventArgs e)
    {
        if (_isApplyingSettings || _updatingRegisterDisplay) return;
        RegisterDisplayStatusTextBlock.Text = "格式尚未应用。选中一行后点击“应用到选中地址”，仅改变该地址及其合并范围。";
        ScheduleSettingsSave();
    }

    /// <summary>
    /// Rebuilds every row from the raw map in address order, so rows with different function codes
    /// are interleaved. The flag keeps the grid's selection events from refilling the option
    /// controls while rows are replaced.
    /// </summary>
    private void RefreshRegisterDisplay()
    {
        _updatingRegisterDisplay = true;
        try
        {
            _displayResults.Clear();
            _displayRowIndexes.Clear();
            foreach (var row in _rawRegisters.Values.OrderBy(r => r.Address))
                UpdateDisplayGroup(row);
        }
        finally { _updatingRegisterDisplay = false; }
    }

    /// <summary>
    /// Exactly one selected row is needed to set a format, although several rows can still be
    /// selected for copying.
    /// </summary>
    private RegisterDisplayRow GetSingleSelectedRegister()
    {
        if (RegisterResultsDataGrid.SelectedItems.Count != 1 || RegisterResultsDataGrid.SelectedItem is not RegisterDisplayRow row)
            throw new InvalidOperationException("请仅选中一行，再设置该地址的格式。多行选择仍可用于复制。");
        return row;
    }

    /// <summary>
    /// Loads the selected row's rule into the option controls, or the defaults (first format, order
    /// index 0, custom text "ABCD"). The flag stops these assignments from marking options as
    /// pending or scheduling a save.
    /// </summary>
    private void RegisterResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingRegisterDisplay || RegisterResultsDataGrid.SelectedItems.Count != 1 ||
            RegisterResultsDataGrid.SelectedItem is not RegisterDisplayRow row) return;
        var rule = _registerDisplayOverrides.Find(row.FunctionCode, row.Address);
        _updatingRegisterDisplay = true;
        try
        {
            RegisterDisplayFormatComboBox.SelectedItem = rule?.Format ?? RegisterValueFormatter.Formats[0];
            RegisterByteOrderComboBox.SelectedIndex = rule?.ByteOrder ?? 0;
            RegisterCustomOrderTextBox.Text = rule?.CustomOrder ?? "ABCD";
        }
        finally { _updatingRegisterDisplay = false; }
        RegisterDisplayStatusTextBlock.Text = $"已选中功能码 {row.FunctionCode:X2} / 地址 {row.AddressRange}。修改选项后点击应用；不会统一修改其他地址。";
    }

    /// <summary>
    /// Builds a rule for the selected row's start address from the current controls; selection or
    /// format errors show in the status line.
    /// </summary>
    private void ApplySelectedRegisterFormat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSingleSelectedRegister();
            var format = RegisterDisplayFormatComboBox.SelectedItem as RegisterDisplayFormat ?? throw new InvalidOperationException("请选择显示格式。");
            var rule = new RegisterDisplayRule(row.Address, row.FunctionCode, format,
                RegisterByteOrderComboBox.SelectedIndex, RegisterCustomOrderTextBox.Text);
            ApplyRegisterDisplayRule(rule);
        }
        catch (InvalidOperationException ex)
        {
            RegisterDisplayStatusTextBlock.Text = "未应用：" + ex.Message;
        }
    }

    /// <summary>
    /// Stores the rule, rebuilds the grid and selects the row with the same start address and
    /// function code. First throws InvalidOperationException if that row is missing, which every
    /// caller catches.
    /// </summary>
    private void ApplyRegisterDisplayRule(RegisterDisplayRule rule)
    {
        _registerDisplayOverrides.Apply(rule);
        RefreshRegisterDisplay();
        RegisterResultsDataGrid.SelectedItem = _displayResults.First(r => r.Address == rule.Address && r.FunctionCode == rule.FunctionCode);
        RegisterDisplayStatusTextBlock.Text = $"仅对地址 {rule.Address}~{rule.EndAddress} 应用 {rule.Format.Label}；其他地址保持不变。缺失寄存器不补零。";
        ScheduleSettingsSave();
    }

    /// <summary>
    /// The shared menu resource is rebuilt each time it opens. It closes at once if its row is no
    /// longer in the list: rows are replaced by new objects on every rebuild, so a stale row fails
    /// the reference check. The row is selected first so Apply and Reset act on it. The format and
    /// byte-order menus are enabled only for function codes 3 and 4.
    /// </summary>
    private void RegisterRowContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        menu.Items.Clear();
        if (menu.PlacementTarget is not DataGridRow { Item: RegisterDisplayRow row } ||
            !_displayResults.Any(current => ReferenceEquals(current, row)))
        {
            menu.IsOpen = false;
            return;
        }

        RegisterResultsDataGrid.UnselectAll();
        RegisterResultsDataGrid.SelectedItem = row;
        var rule = _registerDisplayOverrides.Find(row.FunctionCode, row.Address) ??
            new RegisterDisplayRule(row.Address, row.FunctionCode, RegisterValueFormatter.Formats[0], 0, "ABCD");
        // Menu items get explicit theme brushes so they match the card colours.
        MenuItem Title(string title) => new()
        {
            Header = title,
            Background = (Brush)FindResource("CardBackgroundBrush"),
            Foreground = (Brush)FindResource("TextStrongBrush")
        };

        var header = Title($"地址 {row.AddressRange} · 功能码 {row.FunctionCode:X2}");
        header.IsEnabled = false;
        menu.Items.Add(header);

        var formatMenu = Title("显示格式");
        formatMenu.IsEnabled = row.FunctionCode is 3 or 4;
        foreach (var format in RegisterValueFormatter.Formats)
        {
            var item = Title(format.Label);
            item.IsCheckable = true;
            item.IsChecked = rule.Format.Id == format.Id;
            item.Click += (_, _) => ApplyContextRule(rule with { Format = format });
            formatMenu.Items.Add(item);
        }

        menu.Items.Add(formatMenu);
        var orderMenu = Title("字节序");
        orderMenu.IsEnabled = row.FunctionCode is 3 or 4;
        // Indices 0..3 match the first four byte-order combo items, and their labels are read from
        // that combo; index 4, custom, is handled separately below.
        for (var order = 0; order < 4; order++)
        {
            // Each item needs its own copy of the index, because the lambdas would otherwise all
            // capture the single loop variable and apply its final value.
            var selectedOrder = order;
            var item = Title(((ComboBoxItem)RegisterByteOrderComboBox.Items[order]).Content.ToString()!);
            item.IsCheckable = true;
            item.IsChecked = rule.ByteOrder == selectedOrder;
            item.Click += (_, _) => ApplyContextRule(rule with { ByteOrder = selectedOrder });
            orderMenu.Items.Add(item);
        }

        // A custom order needs typed text, so this item only switches the combo to custom and
        // focuses the text box; Apply does the rest.
        var custom = Title("自定义字节序…");
        custom.Click += (_, _) =>
        {
            if (!SelectRowIfCurrent()) return;
            RegisterByteOrderComboBox.SelectedIndex = 4;
            RegisterCustomOrderTextBox.Focus();
            RegisterCustomOrderTextBox.SelectAll();
            RegisterDisplayStatusTextBlock.Text = $"请在上方填写地址 {row.Address} 的自定义字节排列，然后点击“应用到选中地址”。";
        };
        orderMenu.Items.Add(custom);
        menu.Items.Add(orderMenu);
        menu.Items.Add(new Separator());
        // Resets only when this row is still selected and still in the list; the reset handler
        // itself needs a single selection.
        var reset = Title("恢复此地址原始显示");
        reset.Click += (_, _) =>
        {
            if (ReferenceEquals(RegisterResultsDataGrid.SelectedItem, row) &&
                _displayResults.Any(current => ReferenceEquals(current, row)))
                ResetSelectedRegisterFormat_Click(sender, e);
        };
        menu.Items.Add(reset);

        // Selects the row again only if it is still in the list after any rebuild since the menu
        // opened.
        bool SelectRowIfCurrent()
        {
            if (!_displayResults.Any(current => ReferenceEquals(current, row)))
            {
                RegisterDisplayStatusTextBlock.Text = "此行数据已更新，请重新右键选择格式。";
                return false;
            }

            RegisterResultsDataGrid.UnselectAll();
            RegisterResultsDataGrid.SelectedItem = row;
            return true;
        }

        // Applies a rule only when the menu's row is still current and selected, so a click after
        // a rebuild cannot format another row.
        void ApplyContextRule(RegisterDisplayRule selectedRule)
        {
            if (!ReferenceEquals(RegisterResultsDataGrid.SelectedItem, row) ||
                !_displayResults.Any(current => ReferenceEquals(current, row)))
            {
                RegisterDisplayStatusTextBlock.Text = "此行数据已更新，请重新右键选择格式。";
                return;
            }
            try { ApplyRegisterDisplayRule(selectedRule); }
            catch (InvalidOperationException ex) { RegisterDisplayStatusTextBlock.Text = "未应用：" + ex.Message; }
        }
    }

    /// <summary>
    /// Removing the rule returns the address to the default single-register format. The row is
    /// selected again by start address and function code, and a missing row falls into the
    /// InvalidOperationException handler.
    /// </summary>
    private void ResetSelectedRegisterFormat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSingleSelectedRegister();
            _registerDisplayOverrides.Remove(row.FunctionCode, row.Address);
            RefreshRegisterDisplay();
            RegisterResultsDataGrid.SelectedItem = _displayResults.First(r => r.Address == row.Address && r.FunctionCode == row.FunctionCode);
            RegisterDisplayStatusTextBlock.Text = $"地址 {row.AddressRange} 已恢复单寄存器无符号16位显示，其他地址设置保留。";
        }
        catch (InvalidOperationException ex)
        {
            RegisterDisplayStatusTextBlock.Text = "未恢复：" + ex.Message;
        }
    }

    private void LogTextBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateLogCopyButtonsState();
    }

    /// <summary>
    /// Each copy button is enabled only when it has text to copy.
    /// </summary>
    private void UpdateLogCopyButtonsState()
    {
        CopySelectedLogButton.IsEnabled = !string.IsNullOrEmpty(LogTextBox.SelectedText);
        CopyAllLogButton.IsEnabled = !string.IsNullOrEmpty(LogTextBox.Text);
    }

    /// <summary>
    /// Four upper-case hex digits. Example: 255 gives 0x00FF.
    /// </summary>
    private static string FormatHex(ushort value)
    {
        return $"0x{value:X4}";
    }

    /// <summary>
    /// The result text is chosen in this order: success value, exception code, protocol error,
    /// stopped, no reply.
    /// </summary>
    private void LogRegisterScanFrame(int address, ModbusReadTraceResult traceResult)
    {
        var request = FormatFrame(traceResult.RequestFrame);
        var response = traceResult.ResponseFrame.Length == 0
            ? "无回复"
            : FormatFrame(traceResult.ResponseFrame);

        string result;
        if (traceResult.Response is { IsSuccess: true } successResponse)
        {
            var value = successResponse.Values[0];
            result = $"值 {value} ({FormatHex(value)})";
        }
        else if (traceResult.Response is { IsSuccess: false, ExceptionCode: var exceptionCode })
        {
            result = $"异常码 0x{exceptionCode:X2}";
        }
        else if (traceResult.FailureKind == ModbusReadFailureKind.ProtocolError)
        {
            result = "协议错误: " + traceResult.FailureMessage;
        }
        else
        {
            result = traceResult.FailureKind == ModbusReadFailureKind.Cancelled
                ? traceResult.FailureMessage ?? "操作已停止。"
                : "无回复";
        }

        Log($"寄存器 {address} TX: {request} | RX: {response} | 结果: {result}", false);
    }

    /// <summary>
    /// Same order as the scan log, except that a Cancelled result overrides whatever text was
    /// chosen before.
    /// </summary>
    private void LogWriteRegisterFrame(ushort address, ushort requestedValue, ModbusWriteTraceResult traceResult)
    {
        var request = FormatFrame(traceResult.RequestFrame);
        var response = traceResult.ResponseFrame.Length == 0
            ? "无回复"
            : FormatFrame(traceResult.ResponseFrame);

        string result;
        if (traceResult.Response is { IsSuccess: true } successResponse)
        {
            result = $"写入成功 {successResponse.Address} = {successResponse.Value} ({FormatHex(successResponse.Value)})";
        }
        else if (traceResult.Response is { IsSuccess: false, ExceptionCode: var exceptionCode })
        {
            result = $"异常码 0x{exceptionCode:X2}";
        }
        else if (traceResult.FailureKind == ModbusReadFailureKind.ProtocolError)
        {
            result = "协议错误: " + traceResult.FailureMessage;
        }
        else
        {
            result = $"无回复，请求值 {requestedValue} ({FormatHex(requestedValue)})";
        }

        if (traceResult.FailureKind == ModbusReadFailureKind.Cancelled)
            result = traceResult.FailureMessage ?? "操作已停止。";

        Log($"写寄存器 {address} TX: {request} | RX: {response} | 结果: {result}", false);
    }

    /// <summary>
    /// Space-separated hex bytes. Example: {0x01, 0x03} gives "01 03"; an empty frame gives a
    /// placeholder.
    /// </summary>
    private static string FormatFrame(byte[] frame)
    {
        return frame.Length == 0
            ? "<空>"
            : string.Join(" ", frame.Select(value => value.ToString("X2")));
    }

    private static string FormatParity(Parity parity)
    {
        return parity switch
        {
            Parity.None => "None",
            Parity.Even => "Even",
            Parity.Odd => "Odd",
            _ => parity.ToString()
        };
    }

    private static string FormatStopBits(StopBits stopBits)
    {
        return stopBits switch
        {
            StopBits.One => "1 Stop Bit",
            StopBits.Two => "2 Stop Bits",
            _ => stopBits.ToString()
        };
    }

    /// <summary>
    /// Takes the enum name as text; any unknown text gives "?".
    /// </summary>
    private static string FormatStopBitsForSummary(string stopBitsText)
    {
        return stopBitsText switch
        {
            nameof(StopBits.One) => "1",
            nameof(StopBits.Two) => "2",
            nameof(StopBits.OnePointFive) => "1.5",
            _ => "?"
        };
    }
}

internal sealed record IdScanParameters(int StartId, int EndId, ushort RegisterAddress, byte FunctionCode, bool ScanFullRange);
