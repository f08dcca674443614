using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace WELBETOR
{
namespace Activation
{
/// <summary>
/// Checks for a mail client in the registry and hands a letter to it through Simple MAPI.
/// </summary>
internal static class MailUtils
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	private class MapiMessage
	{
		public uint ulReserved;
		public string lpszSubject;
		public string lpszNoteText;
		public string lpszMessageType;
		public string lpszDateReceived;
		public string lpszConversationID;
		public uint flFlags;
		public IntPtr lpOriginator;
		public uint nRecipCount;
		public IntPtr lpRecips;
		public uint nFileCount;
		public IntPtr lpFiles;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	private class MapiRecipDesc
	{
		public uint ulReserved;
		public uint ulRecipClass;
		public string lpszName;
		public string lpszAddress;
		public uint ulEIDSize;
		public IntPtr lpEntryID;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	private class MapiFileDesc
	{
		public uint ulReserved;
		public uint flFlags;
		public uint nPosition;
		public string lpszPathName;
		public string lpszFileName;
		public IntPtr lpFileType;
	}

	[DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
	private static extern uint MAPISendMail(IntPtr lhSession, IntPtr ulUIParam, MapiMessage lpMessage, uint flFlags, uint ulReserved);

	private const uint MAPI_TO = 1;
	private const uint MAPI_LOGON_UI = 0x1;
	private const uint MAPI_DIALOG = 0x8;
	private const uint SUCCESS_SUCCESS = 0;
	private const uint MAPI_USER_ABORT = 1;

	/// <summary>
	/// True when a default mail client is registered for the user or the machine.
	/// </summary>
	public static bool HasDefaultMailClient()
	{
		return !string.IsNullOrWhiteSpace(ReadDefaultValue(Registry.CurrentUser, @"Software\Clients\Mail"))
			|| !string.IsNullOrWhiteSpace(ReadDefaultValue(Registry.LocalMachine, @"Software\Clients\Mail"));
	}

	/// <summary>
	/// True when a program is registered to open mailto: links.
	/// </summary>
	public static bool HasMailtoHandler()
	{
		return !string.IsNullOrWhiteSpace(ReadDefaultValue(Registry.ClassesRoot, @"mailto\shell\open\command"));
	}

	/// <summary>
	/// Opens the default mail client's compose window with the letter and its attachment, and
	/// returns when that window closes, whether the user sent the letter or not. Returns false
	/// with the error text when the client can't be opened.
	/// </summary>
	public static bool TrySend(Letter letter, out string error)
	{
		uint code = SUCCESS_SUCCESS;
		string callError = null;

		// Simple MAPI wants a single-threaded apartment, and the caller runs on the thread pool.
		var thread = new Thread(() =>
		{
			try
			{
				code = SendMail(letter);
			}
			catch (Exception ex)
			{
				callError = ex.Message;
			}
		});
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		thread.Join();

		if (callError == null && code != SUCCESS_SUCCESS && code != MAPI_USER_ABORT)
			callError = "MAPISendMail failed with code " + code;

		error = callError;
		return callError == null;
	}

	private static uint SendMail(Letter letter)
	{
		var recipient = new MapiRecipDesc
		{
			ulRecipClass = MAPI_TO,
			lpszName = letter.To,
			lpszAddress = "SMTP:" + letter.To,
		};
		var file = new MapiFileDesc
		{
			// -1: the client places the attachment itself.
			nPosition = uint.MaxValue,
			lpszPathName = letter.AttachmentPath,
			lpszFileName = letter.AttachmentName,
		};

		IntPtr recipPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiRecipDesc)));
		IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiFileDesc)));
		try
		{
			Marshal.StructureToPtr(recipient, recipPtr, false);
			Marshal.StructureToPtr(file, filePtr, false);
			try
			{
				var message = new MapiMessage
				{
					lpszSubject = letter.Subject,
					lpszNoteText = letter.Body,
					nRecipCount = 1,
					lpRecips = recipPtr,
					nFileCount = 1,
					lpFiles = filePtr,
				};
				return MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
			}
			finally
			{
				Marshal.DestroyStructure(recipPtr, typeof(MapiRecipDesc));
				Marshal.DestroyStructure(filePtr, typeof(MapiFileDesc));
			}
		}
		finally
		{
			Marshal.FreeHGlobal(recipPtr);
			Marshal.FreeHGlobal(filePtr);
		}
	}

	private static string ReadDefaultValue(RegistryKey root, string path)
	{
		// A key that can't be read counts as missing.
		try
		{
			using (var key = root.OpenSubKey(path))
			{
				return key?.GetValue(string.Empty) as string;
			}
		}
		catch (Exception)
		{
			return null;
		}
	}
}

}
}
