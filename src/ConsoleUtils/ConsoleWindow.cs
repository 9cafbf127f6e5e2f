using System;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.Host.ConsoleUtils
{
	/// <summary>
	/// Console window of this process.
	/// </summary>
	internal static class ConsoleWindow
	{
		private const int SwHide = 0;

		/// <summary>
		/// Hides the console window on Windows; does nothing where there is none.
		/// </summary>
		public static void Hide()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return;
			var handle = GetConsoleWindow();
			if (handle != IntPtr.Zero)
				ShowWindow(handle, SwHide);
		}

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetConsoleWindow();

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
	}
}
