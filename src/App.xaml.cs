/*
 * The program's start: App.xaml holds the theme brushes the dialogs look up and opens MainWindow.
 */
using System.Windows;

namespace SelreVia
{
    public partial class App : Application
    {
    }
}
