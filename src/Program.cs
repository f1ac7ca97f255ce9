/*
 * Starts the WinForms message loop with the GUI form as the main window.
 */
using System;
using System.Windows.Forms;

namespace Win7BootUpdater
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.Run(new GUI());
		}
	}
}
