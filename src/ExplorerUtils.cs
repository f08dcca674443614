using System;
using System.Diagnostics;

namespace WELBETOR
{
namespace Activation
{
internal static class ExplorerUtils
{
	/// <summary>
	/// Opens an Explorer window on the file's folder with the file selected.
	/// </summary>
	public static void ShowFileInExplorer(string fileName)
	{
		// The file is already saved at this point, so a failure to start Explorer is only logged.
		try
		{
			Process.Start("explorer.exe", "/select,\"" + fileName + "\"");
		}
		catch (Exception ex)
		{
			AppLog.Error("ExplorerUtils: cannot show " + fileName, ex);
		}
	}
}

}
}
