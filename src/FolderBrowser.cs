/*
 * Shows the Windows shell folder picker through SHBrowseForFolder and turns the chosen item ID
 * list into a file-system path. ShowDialog builds a BROWSEINFO from rootFolder, descriptionText
 * and the merged flag sets, so RootFolder must be set before calling it. On success the path is
 * stored in directoryPath, which DirectoryPath exposes; on cancel that field keeps its earlier
 * value. Both ID lists are released through the shell allocator in a finally block.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Environment = System.Environment;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.Forms.MessageBox;

namespace JetFiler
{
	public sealed class FolderBrowser : System.ComponentModel.Component
	{
		private static readonly int MAX_PATH = 260;

		private const int BIF_RETURNONLYFSDIRS = 0x0001;
		private const int BIF_RETURNFSANCESTORS = 0x0008;
		private const int BIF_NEWDIALOGSTYLE = 0x0040;
		private const int BIF_NONEWFOLDERBUTTON = 0x0200;

		private static Win32API.IMalloc GetSHMalloc()
		{
			Win32API.IMalloc malloc;
			Win32API.Shell32.SHGetMalloc(out malloc);
			return malloc;
		}

		public enum FolderID
		{
			Desktop = 0,
			Printers = 4,
			MyDocuments = 5,
			Favorites = 6,
			Recent = 8,
			SendTo = 9,
			StartMenu = 11,
			MyComputer = 17,
			NetworkNeighborhood = 18,
			Templates = 21,
			MyPictures = 39,
			NetAndDialUpConnections = 49
		}

		private string rootFolder = "";
		/// <summary>
		/// ShowDialog ORs these two flag sets together; for example 0x0009 merged with 0x0240 gives
		/// 0x0249.
		/// </summary>
		private int publicOptions = BIF_RETURNONLYFSDIRS | BIF_RETURNFSANCESTORS;
		private int privateOptions = BIF_NEWDIALOGSTYLE | BIF_NONEWFOLDERBUTTON;
		private string descriptionText = "スキャンしたいフォルダ";
		private string directoryPath = string.Empty;

		public FolderBrowser()
		{
		}

		public DialogResult ShowDialog()
		{
			// A null owner makes the overload below parent the dialog to the currently active
			// window.
			return ShowDialog(null);
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			IntPtr hWndOwner;
			if (owner != null)
				hWndOwner = owner.Handle;
			else
				hWndOwner = Win32API.GetActiveWindow();

			IntPtr pIDLRoot = Win32API.Shell32.SHSimpleIDListFromPath(rootFolder);
			int mergedOptions = publicOptions | privateOptions;
			// The new dialog style needs OLE on an STA thread; on an MTA thread the 0x0040 bit is
			// cleared, turning 0x0249 into 0x0209.
			if ((mergedOptions & BIF_NEWDIALOGSTYLE) != 0 && System.Windows.Forms.Application.OleRequired() == ApartmentState.MTA)
				mergedOptions &= ~BIF_NEWDIALOGSTYLE;

            IntPtr pIDLSelected = IntPtr.Zero;

            try {
                var bi = new Win32API.Shell32.BROWSEINFO();
                IntPtr buffer = Marshal.AllocHGlobal(MAX_PATH);
                bi.pidlRoot = pIDLRoot;
                bi.hwndOwner = hWndOwner;
                bi.pszDisplayName = buffer;
                bi.lpszTitle = descriptionText;
                bi.ulFlags = mergedOptions;
                // A zero pointer here means the user cancelled the dialog.
                pIDLSelected = Win32API.Shell32.SHBrowseForFolder(ref bi);
                Marshal.FreeHGlobal(buffer);

				if (pIDLSelected == IntPtr.Zero) {
					return DialogResult.Cancel;
				}

				var pathBuffer = new System.Text.StringBuilder(MAX_PATH);
				// This call returns zero when the selected item has no file-system path, and that
				// case is reported as Cancel.
				if (Win32API.Shell32.SHGetPathFromIDList(pIDLSelected, pathBuffer) == 0)
					return DialogResult.Cancel;
				directoryPath = pathBuffer.ToString();
			} finally {
				// This block runs on every exit, including both Cancel returns, so the root and
				// selected ID lists are released in each case.
				Win32API.IMalloc malloc = GetSHMalloc();
				malloc.Free(pIDLRoot);
				if (pIDLSelected != IntPtr.Zero)
					malloc.Free(pIDLSelected);
			}

			return DialogResult.OK;
		}


		[Description("Location of the root folder from which to start browsing. Only the specified ")]
		[DefaultValue(typeof(FolderBrowser.FolderID), "0")]
		[Category("Navigation")]
		public string RootFolder {
			get { return rootFolder; }
			set { rootFolder = value; }
		}

		[Description("Full path to the folder slected by the user.")]
		[Category("Navigation")]
		public string DirectoryPath {
			get { return directoryPath; }
		}
	}
}
