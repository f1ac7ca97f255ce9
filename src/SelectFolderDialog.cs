/*
 * Forwards each property and ShowDialog of the folder prompt to one WinForms FolderBrowserDialog,
 * with no behaviour of its own.
 */
using System;
using System.Windows.Forms;

namespace Win7BootUpdater
{
	// Asks for the animation folder; hands on to WinForms' FolderBrowserDialog.
	internal class SelectFolderDialog
	{
		public string Description
		{
			get { return dialog.Description; }
			set { dialog.Description = value; }
		}

		public bool ShowNewFolderButton
		{
			get { return dialog.ShowNewFolderButton; }
			set { dialog.ShowNewFolderButton = value; }
		}

		public string SelectedPath
		{
			get { return dialog.SelectedPath; }
			set { dialog.SelectedPath = value; }
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			return dialog.ShowDialog(owner);
		}

		/// <summary>
		/// One instance per wrapper, so values set before ShowDialog and SelectedPath read after it
		/// refer to the same dialog.
		/// </summary>
		private FolderBrowserDialog dialog = new FolderBrowserDialog();
	}
}
