/*
 * WPF window code-behind; the constructor only builds the XAML-declared content.
 */
using System.Windows;

namespace Zoominator.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Must run before any XAML-named element is used.
        InitializeComponent();
    }
}
