using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WELBETOR
{
namespace Activation
{
/// <summary>
/// user32 calls that hand the foreground back to the host window.
/// </summary>
internal static class Win32Utils
{
	/// <summary>
	/// Lets the process with the given id set the foreground window.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool AllowSetForegroundWindow(int dwProcessId);

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	private static extern bool BringWindowToTop(IntPtr hWnd);

	public static void BringToTop(IntPtr hWnd)
	{
		// A zero handle means there is no host window, so nothing is done.
		if (hWnd == IntPtr.Zero)
			return;

		BringWindowToTop(hWnd);
		SetForegroundWindow(hWnd);
	}

	/// <summary>
	/// Called from Window_Closing: brings the owner (a WPF window or the host's handle set through
	/// WindowUtils.SetOwner) to the top, so Windows does not activate another application.
	/// </summary>
	public static void BringOwnerToTopAfterClose(Window window)
	{
		if (window == null)
			return;

		BringToTop(new WindowInteropHelper(window).Owner);
	}
}

}
}
