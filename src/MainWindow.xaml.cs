/*
 * The app's single window; App navigates its MainFrame to the first page.
 */
using System.Windows;

namespace NorroRex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
