using System.Windows;

namespace QuaroRel.App;

/// <summary>The shell's window; everything it shows is bound to MainShellViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
