/*
 * Builds paths to the help document, firmware folder and log folder from the executing assembly's
 * directory, and opens them or a given readme file with external programs. Readme files open in
 * Notepad, the documentation opens through the shell's default handler, and folders open in
 * Explorer through a direct ShellExecuteEx call with the "explore" verb. Each path property
 * catches any exception and returns an empty string, and File.Exists or Directory.Exists on an
 * empty string returns false, so the availability checks then report false. The file openers check
 * availability first and return silently if the target is missing; the folder openers pass the
 * path straight to the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TivaCUpdater.Help
{
	public static class HelpManager
	{
		#region Struct defines

		/// <summary>
		/// Mirrors the Win32 SHELLEXECUTEINFO layout field by field; sequential layout and the Auto
		/// charset keep field order and string encoding matched to the ShellExecuteEx import, so
		/// fields must not be reordered or removed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SHELLEXECUTEINFO
		{
			public int cbSize;
			public uint fMask;
			public IntPtr hwnd;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpVerb;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpFile;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpParameters;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpDirectory;
			public int nShow;
			public IntPtr hInstApp;
			public IntPtr lpIDList;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpClass;
			public IntPtr hkeyClass;
			public uint dwHotKey;
			public IntPtr hIcon;
			public IntPtr hProcess;
		}

		#endregion

		#region Dll imports

		/// <summary>
		/// CharSet.Auto here and on the struct must agree, so the strings marshalled as LPTStr use
		/// the same encoding as the chosen entry point.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

		#endregion

		#region Constants

		/// <summary>
		/// FirmwareController looks for this name beside the firmware binary first and falls back
		/// to ReadmeFileAlternate.
		/// </summary>
		public static readonly string ReadmeFile = "readme.txt";
		public static readonly string ReadmeFileAlternate = "changelog.txt";
		public static readonly string DocumentationFile = "Help.pdf";

		private static readonly string _docDirectory = "doc";
		private static readonly string _firmwareDirectory = "firmware";
		private static readonly string _logfileDirectory = "log";
		private const int SW_SHOW = 5;

		#endregion

		#region Public functions

		public static bool IsReadmeFileAvailable(string filePath)
		{
			return File.Exists(filePath);
		}

		public static void OpenReadmeFile(string filePath)
		{
			if (!IsReadmeFileAvailable(filePath))
				return;

			// Disposing the Process object only releases its handle; the started program keeps
			// running.
			using (Process openProcess = new Process())
			{
				openProcess.StartInfo = new ProcessStartInfo() { FileName = "notepad.exe", Arguments = filePath };
				openProcess.Start();
			}
		}

		public static string DocumentationPath
		{
			get
			{
				try { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _docDirectory, DocumentationFile); }
				catch (Exception) { return string.Empty; }
			}
		}

		public static bool IsDocumentationAvailable()
		{
			return File.Exists(DocumentationPath);
		}

		public static void OpenDocumentation()
		{
			if (!IsDocumentationAvailable())
				return;

			using (Process openProcess = new Process())
			{
				openProcess.StartInfo = new ProcessStartInfo()
				{
					FileName = DocumentationPath,
					UseShellExecute = true
				};
				openProcess.Start();
			}
		}

		public static string FirmwarePath
		{
			get
			{
				try { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _firmwareDirectory); }
				catch (Exception) { return string.Empty; }
			}
		}

		public static bool IsFirmwareFolderAvailable()
		{
			return Directory.Exists(FirmwarePath);
		}

		public static void OpenFirmwareFolder()
		{
			OpenFolderInExplorer(FirmwarePath);
		}

		public static string LogfilePath
		{
			get
			{
				try { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _logfileDirectory); }
				catch (Exception) { return string.Empty; }
			}
		}

		public static bool IsLogfileDirectoryAvailable()
		{
			return Directory.Exists(LogfilePath);
		}

		public static void OpenLogfileFolder()
		{
			OpenFolderInExplorer(LogfilePath);
		}

		public static bool OpenFolderInExplorer(string folder)
		{
			SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
			// ShellExecuteEx uses cbSize to check the structure, so it is taken from the
			// marshalled size rather than a fixed number.
			info.cbSize = Marshal.SizeOf(info);
			info.lpVerb = "explore";
			info.nShow = SW_SHOW;
			info.lpFile = folder;

			// Returns the native success flag; OpenFirmwareFolder and OpenLogfileFolder discard
			// it.
			return ShellExecuteEx(ref info);
		}

		#endregion
	}
}
