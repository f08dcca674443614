/*
 * Extension helpers for WPF windows that attach a native owner handle and show information or
 * error boxes titled after the window. Error boxes append a summary built from the licensing
 * program version, the CAD version when set, and the Guardant library version. When a key file
 * path is given and the file exists, the summary also includes details of that key.
 */
using System;

using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;



namespace WELBETOR
{
namespace Activation
{
internal static class WindowUtils
{
	public static void SetOwner(this Window window, IntPtr ownerHwnd)
	{
		// A null window or a zero handle is ignored, and no owner is set.
		if (window != null && ownerHwnd != IntPtr.Zero)
		{
			var wih = new WindowInteropHelper(window);
			wih.Owner = ownerHwnd;
		}
	}

    public static void ShowInformationMsg(this Window window, string message)
    {
        MessageBox.Show(window, message, window.Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void ShowErrorMsg(this Window window, string message, string? v2cFilePath = null)
    {
        // The summary follows a newline, so every error box carries the version details.
        message += "\n" + GetSummaryInfo(v2cFilePath);

        MessageBox.Show(window, message, window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static void ShowErrorMsgFormat(this Window window, string format, params object[] args)
    {
        var message = string.Format(format, args);
        ShowErrorMsg(window, message);
    }

    public static void ShowErrorWithDiagnosticsOffer(this Window window, string message)
    {
		message += "\n" + GetSummaryInfo();

		// This summary never includes key details, because no file path is passed. Answering Yes
		// starts the diagnostics export, while No only closes the box.
		var result = MessageBox.Show(window, message + "\n" + Loc.ExportDiagnosticsOffer, window.Title, MessageBoxButton.YesNo, MessageBoxImage.Error);

		if (result == MessageBoxResult.Yes)
			DiagnosticsExporter.ExportWithPrompt(window);
    }

    public static void ShowTaskExceptionMsg(this Window window, Exception? exception, string defaultMessage, string? v2cFilePath = null)
	{
		var message = defaultMessage;

		if (exception != null)
		{
			// Nested aggregate exceptions are unwrapped to the first inner exception that is not
			// an aggregate, and its message replaces the default one.
			while (exception is AggregateException)
				exception = exception.InnerException;

			message = exception.Message;
		}

		if (message != null)
        	ShowErrorMsg(window, message, v2cFilePath);
	}

    internal static string GetSummaryInfo(string? v2cFilePath = null)
    {
        var sb = new StringBuilder();

		sb.Append($"Licensing Program Version: ").Append(ContactInfo.GetAssemblyVersion()).AppendLine();

		if (!String.IsNullOrWhiteSpace(ContactInfo.GetCadVersion()))
			sb.Append("WELBETOR Version: ").Append(ContactInfo.GetCadVersion()).AppendLine();

		KeyInfo? ki = null;
		// Key details are read only from a file that exists, and the read may still return null.
		if (v2cFilePath != null && File.Exists(v2cFilePath))
        {
			ki = GuardantService.GetKeyInfoFromV2CSafe(v2cFilePath);
        }

        // Both branches append the library version; the key ID and host lines are added only when
        // key details were read.
        if (ki == null)
        {
            AppendGuardantInfo(sb);
        }
        else
        {
            AppendGuardantInfo(sb);

			sb.Append("Key ID: ").AppendLine(ki.StringId);

			if (!String.IsNullOrEmpty(ki.MachineName))
				sb.Append("Host: ").AppendLine(ki.MachineName);
		}

		return sb.ToString();
	}

    static void AppendGuardantInfo(StringBuilder sb)
    {
		// В случае отсутствия доступных ключей точно узнать версию гардианта нельзя, но можно получить версию библиотеки
		Version? grdVersion = GuardantService.GetApiVersion();

		if (grdVersion != null)
    		sb.Append("Guardant Library Version: ").AppendLine(grdVersion.ToString());
    }
}

}
}
