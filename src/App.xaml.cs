/*
 * Catches exceptions that reach the UI dispatcher, shows the unwrapped message in an error box
 * over the main window, and keeps the application running.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WELBETOR
{
namespace Activation
{
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Exception ex = e.Exception;

        // Task failures arrive wrapped, so unwrap them to show the real cause.
        while (ex is AggregateException)
            ex = ex.InnerException!;

        MessageBox.Show(MainWindow, ex.Message, MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Error);

        e.Handled = true;
    }
}
}
}
