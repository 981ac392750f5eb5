using System.Windows;

namespace WpfApp1;

/// <summary>
/// The start: App.xaml opens MainWindow, which holds all its resources itself.
/// </summary>
public partial class App : Application
{
}
