/*
 * Builds the feedback window: it grabs a screenshot of a running application's main window,
 * collects system details, and hands everything to a mail client as a message with attachments.
 * Because the window is its own DataContext, reading the ImageSource property runs SaveScreen,
 * which writes a PNG to a temp folder and records its path in strTempPath. The OK handler later
 * attaches that file only if the checkbox is still ticked. It also attaches any log files that
 * exist, and it closes the window whether sending succeeded or failed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Net.Mail;
using ZOOM.Common;
using FinishDialogExtention;
using System.Management;
using System.Windows.Threading;
using Forms = System.Windows.Forms; // To distinguish between WPF and Win32.
using System.Windows.Forms;

namespace ZOOM.controls
{
	/// <summary>
	/// Native user32 and gdi32 declarations for window messaging and screen copying.
	/// </summary>
	public class Win32
	{
		public const uint WM_COPYDATA = 0x004A;

		/// <summary>
		/// Sequential layout keeps the fields in declaration order, so the struct lines up with the
		/// native layout that WM_COPYDATA expects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}
		[DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern uint RegisterWindowMessage(string lpString);

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessageTimeout(
													   IntPtr hWnd, uint Msg, 
													   IntPtr wParam, IntPtr lParam,
													   SendMessageTimeoutFlags fuFlags, 
													   uint uTimeout, 
													   out IntPtr lpdwResult );
		[Flags]
		public enum SendMessageTimeoutFlags : uint
		{
			SMTO_NORMAL             = 0x0,
			SMTO_BLOCK              = 0x1,
			SMTO_ABORTIFHUNG        = 0x2,
			SMTO_NOTIMEOUTIFNOTHUNG = 0x8
		}

		[DllImport("user32.dll")]  
		public static extern IntPtr GetDesktopWindow();  

		[DllImport("user32.dll")]  
		public static extern IntPtr GetWindowDC(IntPtr hwnd);  

		[DllImport("user32.dll", ExactSpelling=true, CharSet=CharSet.Auto)]  
		public static extern IntPtr GetForegroundWindow();  

		[DllImport("gdi32.dll")]  
		public static extern UInt64 BitBlt(IntPtr hDestDC, int x, int y, int nWidth, int nHeight,  
			IntPtr hSrcDC, int xSrc,  int ySrc, int dwRop);  
	}

	/// <summary>
	/// Interaction logic for FeedbackDlg.xaml
	/// </summary>
	public partial class FeedbackDlg : Window
	{
	

		[DllImport("user32.dll")]
		private static extern int SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr ShowWindow(IntPtr hWnd, int nCmdShow);

		const int SW_RESTORE = 9;

		private string strTempPath;

		/// <summary>
		/// These are only candidates: btnOK_Click attaches each log file only when it exists at
		/// send time.
		/// </summary>
		public static string EchoPathApp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/ZOOMPPT/logging/logApp.txt";
		public static string EchoPathIndexer = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/ZOOMPPT/logging/log.txt";

		public FeedbackDlg()
		{
			InitializeComponent();
			SendScreen.IsChecked = true;
			// Pointing the DataContext at the window itself lets XAML bindings resolve against its
			// properties, such as ImageSource.
			this.DataContext = this;
		}



		public string GetOfficeVersion()
		{

			return PowerPointHelper.InitializeOffice();
		}

		/// <summary>
		/// Queries WMI once and appends one line per processor instance, so a machine with two
		/// sockets yields two lines.
		/// </summary>
		public string GetCPUId()
		{
			string ret = string.Empty;
			string Name = string.Empty;
			string Manufacturer = string.Empty;
			string Status = string.Empty;
			string CurrentClockSpeed = string.Empty;

			ManagementClass cpu = new ManagementClass("Win32_Processor"); 
			ManagementObjectCollection cpu_all = cpu.GetInstances(); 
			foreach (ManagementObject mgt in cpu_all) 
			{
				Name = mgt.Properties["Name"].Value.ToString();
				Manufacturer = mgt.Properties["Manufacturer"].Value.ToString();

				Status = mgt.Properties["Status"].Value.ToString();
				CurrentClockSpeed = mgt.Properties["CurrentClockSpeed"].Value.ToString();
				ret += Name + " " + Manufacturer + " " + Status + " Current speed: " + CurrentClockSpeed.ToString() + "\n";
			}
			return ret;
		}


		/// <summary>
		/// The body text is built before any attachment is added, so a failure while gathering
		/// system details skips the whole send and lands in the catch block.
		/// </summary>
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			_largeImageSource = null;
			try
			{
				var osVersion = OperatingSystemVersion.Current;
				MapiMailMessage message = new MapiMailMessage("Feedback for Zoom from User: " + System.Environment.UserName, "The message is ready to be sent with the following feedback information and attachments.\n" +
					"Your personal data will be kept strictly confidential and will only be used to analyze and improve Zoom.\n\n" +
					"Name: "  + Name.Text + "\n"
					+ "Email: "  + Email.Text + "\n"
					+ "Comments: \n" + Comments.Text + "\n" 
					+ "System Information: \n" + "Operating System: " + osVersion.ToString() + "\n" + "Monitor size: " + System.Windows.Forms.SystemInformation.PrimaryMonitorSize.ToString() + "\n" + GetCPUId() + "Zoom Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + "\n" + "Office: " + GetOfficeVersion() + "\n");

				// Both tests are needed: the box may be ticked even when SaveScreen found no
				// window and left strTempPath unset.
				if (SendScreen.IsChecked == true && !string.IsNullOrEmpty(strTempPath))
				{
					message.Files.Add(strTempPath);
				}
				if ( System.IO.File.Exists(EchoPathApp) )
				{
				message.Files.Add(EchoPathApp);
				}
				if ( System.IO.File.Exists(EchoPathIndexer))
				{
				message.Files.Add(EchoPathIndexer);
				}
				message.Recipients.Add("feedback@feedback-desk.example");
				// This hands the message to the mail client; the body is shown afterwards so the
				// user can still see what was prepared.
				message.ShowDialog();
				System.Windows.MessageBox.Show(message.Body, "Zoom Feedback", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

				System.Windows.MessageBox.Show("Please close this window ONLY after sending the feedback email to the Zoom team. \nOtherwise the feedback email will not be sent successfully.", "Zoom", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show("Zoom could not send the feedback email. \nPlease contact the Zoom team at feedback@feedback-desk.example for further assistance. \n Error: " + ex.Message + "\n" + ex.StackTrace, "Zoom", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			}
			// Reached after both the success path and the error message, so the dialog never stays
			// open after OK.
			Close();
		}


		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			_largeImageSource = null;
			Close();
		}

		/// <summary>
		/// The name is built from the current date and time without an extension, and callers add
		/// one. For example, 14:05:09.12345 becomes "14_05_09_12345" after the comma.
		/// </summary>
		public static string GetTempFileName()
		{
			string strFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			strFilePath = strFilePath + @"\ZOOMPPT\TempZ\";
			strFilePath = strFilePath + DateTime.Now.ToLongDateString() + "," + DateTime.Now.ToString("HH_mm_ss_fffff");
			return strFilePath;
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern IntPtr GetWindowRect(IntPtr hWnd, ref Rect rect);

		public struct Rect
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		public void SaveScreen()
		{
			System.Diagnostics.Process zoomProc = null;
			try
			{
				// GetProcessesByName returns an empty array when nothing matches, so indexing
				// throws, and catching that exception means no screenshot is taken.
				zoomProc = System.Diagnostics.Process.GetProcessesByName("ZoomBusiness")[0];
			}
			catch (IndexOutOfRangeException)
			{
				return;
			}
			SetForegroundWindow(zoomProc.MainWindowHandle);
			ShowWindow(zoomProc.MainWindowHandle, SW_RESTORE);
			// The pause gives the restored window time to repaint before its pixels are copied.
			System.Threading.Thread.Sleep(1000);

			Rect rect = new Rect();
			IntPtr hresult = GetWindowRect(zoomProc.MainWindowHandle, ref rect);
			// A process without a main window has no rectangle to copy, so no screenshot is taken.
			if (hresult == IntPtr.Zero) {
				return;
			}

			// The sizes come from screen-space edges; for example, left 100 and right 900 give a
			// width of 800.
			int width = rect.right - rect.left;
			int height = rect.bottom - rect.top;
			var screenshot = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

			Graphics graphics = System.Drawing.Graphics.FromImage(screenshot);

			// CopyFromScreen copies whatever is visible in that rectangle, so the target must be
			// in front, which is why it was brought forward above.
			graphics.CopyFromScreen(rect.left, rect.top, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
			graphics.Dispose();

			string path = FeedbackDlg.GetTempFileName() + ".png";
			screenshot.Save(path, ImageFormat.Png);
			screenshot.Dispose();
			strTempPath = path;
			// Freezing makes the image read-only so it can be shared across threads by the binding
			// system.
			var bitmap = new BitmapImage(new Uri(path));
			bitmap.Freeze();
			_largeImageSource = bitmap;
		}


		private ImageSource _largeImageSource;

		/// <summary>
		/// Each read takes a fresh screenshot and then clears the cached field, so the same image
		/// is never returned twice.
		/// </summary>
		public ImageSource ImageSource
		{
			get { SaveScreen(); var tempresult = _largeImageSource;
			      _largeImageSource = null;
			      return tempresult;}
		}


		/// <summary>
		/// The null checks let this return quietly if it runs before the named controls exist.
		/// HasValue skips the indeterminate state, and an unchecked box dims the preview to 0.2
		/// opacity.
		/// </summary>
		private void SendScreen_Checked(object sender, RoutedEventArgs e)
		{
			if (SendScreen != null && SendScreen.IsChecked.HasValue && ScreenSource != null)
			{
				if (SendScreen.IsChecked.Value)
				{
					ScreenSource.Opacity = 1;
				}
				else
				{
					ScreenSource.Opacity = .2;					
				}
			}
		}

	}
}
