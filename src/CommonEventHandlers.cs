using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace WELBETOR
{
namespace Activation
{
/// <summary>
/// Link and key handlers shared by MainWindow and RehostWindow.
/// </summary>
internal static class CommonEventHandlers
{
	/// <summary>
	/// Opens the hyperlink's NavigateUri; a hyperlink without one opens the documentation.
	/// </summary>
	public static void OnHyperLink(Window window, object sender, RoutedEventArgs e)
	{
		var uri = (sender as Hyperlink)?.NavigateUri;
		OpenUri(uri != null ? uri.OriginalString : Properties.Resources.DocumentationUri);
		e.Handled = true;
	}

	public static void OnKeyDetailsHyperLink(Window window)
	{
		OpenUri(Properties.Resources.GuardantKeyDetailsUri);
	}

	/// <summary>
	/// F1 opens the documentation and Escape closes the window.
	/// </summary>
	public static void OnPreviewKeyDown(Window window, object sender, KeyEventArgs e)
	{
		if (e.Key == Key.F1)
		{
			OpenUri(Properties.Resources.DocumentationUri);
			e.Handled = true;
		}
		else if (e.Key == Key.Escape)
		{
			window.Close();
			e.Handled = true;
		}
	}

	private static void OpenUri(string uri)
	{
		try
		{
			Process.Start(uri);
		}
		catch (Exception ex)
		{
			AppLog.Error("CommonEventHandlers: cannot open " + uri, ex);
			Services.Services.Notifications.ShowError(ex.Message);
		}
	}
}

}
}
