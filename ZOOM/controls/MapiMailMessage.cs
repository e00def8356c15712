using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZOOM.controls
{
	/// <summary>
	/// A mail handed to the default mail client through Simple MAPI: ShowDialog opens the client's
	/// send dialog with subject, body, recipients and attachments filled in, on a thread of its own.
	/// </summary>
	public class MapiMailMessage
	{
		private const int MAPI_LOGON_UI = 0x00000001;
		private const int MAPI_DIALOG = 0x00000008;
		private const int MAPI_TO = 1;
		private const int MAPI_USER_ABORT = 1;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private class MapiMessage
		{
			public int reserved;
			public string subject;
			public string noteText;
			public string messageType;
			public string dateReceived;
			public string conversationID;
			public int flags;
			public IntPtr originator;
			public int recipCount;
			public IntPtr recips;
			public int fileCount;
			public IntPtr files;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct MapiRecipDesc
		{
			public int reserved;
			public int recipClass;
			public string name;
			public string address;
			public int eIDSize;
			public IntPtr entryID;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct MapiFileDesc
		{
			public int reserved;
			public int flags;
			public int position;
			public string pathName;
			public string fileName;
			public IntPtr fileType;
		}

		[DllImport("MAPI32.dll", CharSet = CharSet.Ansi)]
		private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

		private readonly string subject;

		public List<string> Files = new List<string>();
		public List<string> Recipients = new List<string>();
		public string Body;

		public MapiMailMessage(string subject, string body)
		{
			this.subject = subject;
			Body = body;
		}

		/// <summary>
		/// Starts the send dialog on an STA thread and returns at once. The thread is not a
		/// background thread, so the process stays alive while the mail client's dialog is open.
		/// </summary>
		public void ShowDialog()
		{
			Thread thread = new Thread(SendMail);
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		private void SendMail()
		{
			MapiMessage message = new MapiMessage();
			message.subject = subject;
			message.noteText = Body;
			List<MapiRecipDesc> recips = new List<MapiRecipDesc>();
			foreach (string address in Recipients)
			{
				MapiRecipDesc recip = new MapiRecipDesc();
				recip.recipClass = MAPI_TO;
				recip.name = address;
				recip.address = "SMTP:" + address;
				recips.Add(recip);
			}
			List<MapiFileDesc> files = new List<MapiFileDesc>();
			foreach (string path in Files)
			{
				MapiFileDesc file = new MapiFileDesc();
				file.position = -1; // Not placed in the body text.
				file.pathName = path;
				file.fileName = System.IO.Path.GetFileName(path);
				files.Add(file);
			}
			message.recipCount = recips.Count;
			message.fileCount = files.Count;
			message.recips = AllocArray(recips);
			message.files = AllocArray(files);
			try
			{
				int error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
				if (error > MAPI_USER_ABORT)
				{
					System.Windows.MessageBox.Show("The mail client could not open the feedback email (MAPI error " + error + ").", "Zoom");
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show("The mail client could not open the feedback email.\n" + ex.Message, "Zoom");
			}
			finally
			{
				FreeArray<MapiRecipDesc>(message.recips, recips.Count);
				FreeArray<MapiFileDesc>(message.files, files.Count);
			}
		}

		// Copies the items into one unmanaged block, their strings included; IntPtr.Zero if none.
		private static IntPtr AllocArray<T>(List<T> items)
		{
			if (items.Count == 0)
				return IntPtr.Zero;
			int size = Marshal.SizeOf(typeof(T));
			IntPtr block = Marshal.AllocHGlobal(size * items.Count);
			for (int i = 0; i < items.Count; i++)
				Marshal.StructureToPtr(items[i], new IntPtr(block.ToInt64() + i * size), false);
			return block;
		}

		private static void FreeArray<T>(IntPtr block, int count)
		{
			if (block == IntPtr.Zero)
				return;
			int size = Marshal.SizeOf(typeof(T));
			for (int i = 0; i < count; i++)
				Marshal.DestroyStructure(new IntPtr(block.ToInt64() + i * size), typeof(T));
			Marshal.FreeHGlobal(block);
		}
	}
}
