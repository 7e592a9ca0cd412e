/*
 * A dialog where the user picks drives, start folders and file extensions, then walks the chosen
 * folders on a background thread and passes each matching file to MainWindow.AddContent. The
 * constructor fills the drive list and adds one checked box per configured extension. OKBtn_Click
 * validates the choices, registers the volumes, clears stopRequest and starts Scan on
 * workerThread. Scan recurses through ScanFolder and sends its UI updates through the Dispatcher.
 * The volatile stopRequest, shared by both threads, ends the walk, and modified tells the caller
 * whether any file was added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Controls;

namespace JetFiler
{
	/// <summary>
	/// One row of DriveListView: folder starts at the path from AcceptableRootPath and
	/// FolderBtn_Click may replace it, while selected decides whether GetDriveList includes the
	/// row.
	/// </summary>
	public class ScanDriveItem
	{
		public bool selected { get; set; }
		public String icon { get; set; }
		public String folder { get; set; }
		public VolumeItem volume { get; set; }
	}

	public partial class ScanDrive
	{
		public bool modified { get; set; }
		/// <summary>
		/// GetExcludeList reads these environment variables, and ScanFolder skips any folder whose
		/// lower-cased path exactly equals one of their values.
		/// </summary>
		private static string[] excludePathVar = new string[]
		{
			"SystemRoot",
			"ProgramFiles",
			"ProgramFiles(x86)",
			"ProgramW6432",
            "ProgramData",
            "TEMP",
			"TMP"
		};
		/// <summary>
		/// Reset by Scan and incremented on the worker thread; ShowCount reads it on the UI thread.
		/// </summary>
		private int addCount;
		private Thread workerThread;
		private List<ScanDriveItem> scanDriveList;
		private List<string> extensionList;
		private List<string> excludeList;
		private volatile bool stopRequest;

		private MainWindow mainWindow;

		public ScanDrive(MainWindow _mainWindow) {
			this.modified = false;
			this.mainWindow = _mainWindow;
			this.InitializeComponent();
			//
			//ドライブ情報の準備
			//
			this.workerThread = null;
			var volumeList = Volumes.GetCurrentDrive();
			foreach (VolumeItem volume in volumeList) {
				ScanDriveItem item = new ScanDriveItem();
				item.volume = volume;
				item.folder = AcceptableRootPath(volume);
				item.icon = Common.FindImageSource(this, volume.driveType);
				// Network drives start unchecked, and all other drives start checked.
				if (volume.driveType == DriveType.Network) {
					item.selected = false;
				} else {
					item.selected = true;
				}
				this.DriveListView.Items.Add(item);
			}
			//
			//拡張子のチェックボックスの用意
			//
			foreach (ExtensionItem ext in MainWindow.setting.extensions) {
				System.Windows.Controls.CheckBox chk = new System.Windows.Controls.CheckBox();
				chk.Content = ext.ext;
				chk.IsChecked = true;
				chk.Width = 80;
				chk.Margin = new System.Windows.Thickness(8);//上下左右に拡げるのがMargin: left, top, right, bottom
				ExtPanel.Children.Add(chk);
			}
		}
		/// <summary>
		/// Walks up the visual tree from the clicked element until it reaches a
		/// GridViewRowPresenter and returns that row's item, or null at the top of the tree.
		/// </summary>
		private ScanDriveItem GetRelatedItemContent(System.Windows.DependencyObject reference) {
			var parent = System.Windows.Media.VisualTreeHelper.GetParent(reference);
			if (parent == null) {
				return null;
			} else if (parent.GetType() != typeof(System.Windows.Controls.GridViewRowPresenter)) {
				return GetRelatedItemContent(parent);
			} else {
				return (ScanDriveItem)((System.Windows.Controls.GridViewRowPresenter)parent).Content;
			}
		}
		/// <summary>
		/// Returns the first TextBlock among the children of the element's parent; that parent must
		/// be a DockPanel or the cast throws.
		/// </summary>
		private System.Windows.Controls.TextBlock GetRelatedTextBlock(System.Windows.FrameworkElement reference) {
			var parent = (System.Windows.Controls.DockPanel)reference.Parent;
			foreach (var wkChild in System.Windows.LogicalTreeHelper.GetChildren(parent)) {
				if (wkChild.GetType() != typeof(System.Windows.Controls.TextBlock)) {
					continue;
				}
				return (System.Windows.Controls.TextBlock)wkChild;
			}
			return null;
		}
		private void FolderBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			ScanDriveItem wkItem = GetRelatedItemContent((System.Windows.DependencyObject)sender);
			if (wkItem != null) {
				FolderBrowser fb = new FolderBrowser();
				// Browsing starts at the drive root, or at \\mountPoint\ for a network volume,
				// even when the row's folder is a share below it.
				fb.RootFolder = AcceptableSearchTopPath(wkItem.volume);
				bool isOk = System.Windows.Forms.DialogResult.OK.Equals(fb.ShowDialog());
				if (isOk) {
					wkItem.folder = fb.DirectoryPath;
					var wkBlock = this.GetRelatedTextBlock((System.Windows.FrameworkElement)sender);
					if (wkBlock != null) {
						wkBlock.Text = fb.DirectoryPath;
					}
				}
			}
		}
		/// <summary>
		/// For a local mount point "C:" this gives "C:\". A network volume "srv" tries \\srv\share\
		/// and then \\srv\c\, and falls back to \\srv\ without checking it.
		/// </summary>
		private String AcceptableRootPath(VolumeItem volume) {
			string result;
			if (volume.driveType != DriveType.Network) {
				return volume.mountPoint + "\\";
			}
			result = String.Format(@"\\{0}\share\", volume.mountPoint);
			if (Directory.Exists(result) == true) {
				return result;
			}
			result = String.Format(@"\\{0}\c\", volume.mountPoint);
			if (Directory.Exists(result) == true) {
				return result;
			}
			result = String.Format(@"\\{0}\", volume.mountPoint);
			return result;
		}
		private String AcceptableSearchTopPath(VolumeItem volume) {
			string result;
			if (volume.driveType == DriveType.Network) {
				result = String.Format(@"\\{0}\", volume.mountPoint);
			} else {
				result = volume.mountPoint + @"\";
			}
			return result;
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {

			// Each failed check returns with the dialog still open and the scan not started.
			GetExcludeList();

			GetDriveList();
			if (scanDriveList.Count == 0) {
				System.Windows.Forms.MessageBox.Show("スキャン対象のドライブが一つも選択されていません。", "Error", 
				                System.Windows.Forms.MessageBoxButtons.OK, 
				                System.Windows.Forms.MessageBoxIcon.Error);
				return;
			}

			GetExtensionList();
			if (extensionList.Count == 0) {
				System.Windows.Forms.MessageBox.Show("拡張子が一個も選択されていません。", "Error", 
				                System.Windows.Forms.MessageBoxButtons.OK, 
				                System.Windows.Forms.MessageBoxIcon.Error);
				return;
			}
			
			// Every unreadable folder gets its own message box, not only the first.
			if (CheckRootFolders(scanDriveList) == false) {
				return;
			}
			
			// Volumes are registered before the thread starts, so a stopped scan has already added
			// them.
			foreach( ScanDriveItem wk in scanDriveList) {
				MainWindow.volumes.AddToVolumeTable(wk.volume);
			}

			this.ProgBar.IsIndeterminate = true;
			ShowCount();
			this.OKBtn.IsEnabled = false;
			this.CancelBtn.Content = "中止";
			this.Cursor = System.Windows.Input.Cursors.Wait;
			// 中止がスレッドの開始より先に押されても消えないよう、ここで下ろす
			stopRequest = false;
			workerThread = new Thread(new ThreadStart(Scan));
			workerThread.Start();
		}
		/// <summary>
		/// While a scan runs, this only calls FinishedScan, whose stopRequest the worker sees at
		/// its next check. The dialog stays open, and a second click closes it with DialogResult
		/// true.
		/// </summary>
		private void CancelBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			if (workerThread != null) {
				//何かやっている途中の場合
				FinishedScan();
			} else {
				this.DialogResult = true;
				this.Close();
			}
		}
		private void ShowCount()
		{
			CountTxt.Content = "検出数=" + addCount;
		}
		/// <summary>
		/// Clearing workerThread lets Window_Closing allow closing and sends the next Cancel click
		/// to the close branch.
		/// </summary>
		private void FinishedScan() {
			ProgBar.IsIndeterminate = false;
			ProgBar.Value = 100;
			stopRequest = true;
			CancelBtn.Content = "閉じる";
			ProgressTxt.Content = "完了";
			this.Cursor = null;
			workerThread = null;
		}
		/// <summary>
		/// Unset variables are skipped, and a path held by two variables is kept once.
		/// </summary>
		private void GetExcludeList() {
			excludeList = new List<String>();
			string wkPath;
			foreach (string excludePath in excludePathVar) {
				wkPath = Environment.GetEnvironmentVariable(excludePath);
				if (wkPath == null) {
					continue;
				}
				wkPath = wkPath.ToLower();
				if (excludeList.Contains(wkPath)) {
					continue;
				}
				excludeList.Add(wkPath);
			}
		}
		private void GetDriveList() {
			scanDriveList = new List<ScanDriveItem>();
			foreach (ScanDriveItem item in this.DriveListView.Items) {
				if (item.selected == true) {
					scanDriveList.Add(item);
				}
			}
		}
		/// <summary>
		/// Only CheckBox children count, and a null IsChecked does not equal true, so unchecked
		/// boxes are left out.
		/// </summary>
		private void GetExtensionList() {
			extensionList = new List<String>();
			foreach (System.Windows.UIElement element in this.ExtPanel.Children) {
				if (element.GetType() != typeof(System.Windows.Controls.CheckBox)) {
					continue;
				}
				System.Windows.Controls.CheckBox chk = (System.Windows.Controls.CheckBox)element;
				if (chk.IsChecked.Equals(true)) {
					extensionList.Add(chk.Content.ToString());
				}
			}
		}
		private bool CheckRootFolders(List<ScanDriveItem> driveList) {
			bool result = true;
			foreach (ScanDriveItem item in driveList) {
				try {
					// The listing is only a readability probe, and its result is discarded.
					Directory.GetDirectories(item.folder, "*", SearchOption.TopDirectoryOnly);
				} catch (Exception error){
					string message = String.Format("{0} を参照できません。{1}", item.folder, error.Message);
					System.Windows.Forms.MessageBox.Show(message, "Error", 
					                System.Windows.Forms.MessageBoxButtons.OK, 
					                System.Windows.Forms.MessageBoxIcon.Error);
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// The window cannot close while a scan thread is registered.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if (workerThread != null) {
				e.Cancel = true;
			}
		}
		/// <summary>
		/// currentAddMode carries across drives, so SKIP_ALL skips registered files on every drive.
		/// The content table is updated even after a stop. FinishedScan is invoked here only when
		/// the user has not already stopped the scan.
		/// </summary>
		private void Scan()	{
			addCount = 0;
			AddMode currentAddMode = AddMode.ADD;
			foreach (ScanDriveItem item in scanDriveList) 
			{
				if (stopRequest == true) {
					break;
				}
				currentAddMode = ScanFolder(item.volume.volumeSerial, 0, item.folder, currentAddMode) ;
			}
            mainWindow.myDataSet.UpdateContentTable();
            if (stopRequest == false) {
				this.Dispatcher.Invoke(() => {
				                       	FinishedScan();
				                       });
			}
		}
		/// <summary>
		/// This depth-first walk returns the AddMode, which AddContent may change through ref, so a
		/// choice made for one file carries on to later files and folders. Only IOException is
		/// caught while listing here; errors from a subfolder's call are caught and logged by the
		/// caller's loop.
		/// </summary>
		private AddMode ScanFolder(string volumeSerial, int level, string folder, AddMode currentAddMode)
		{
			if (excludeList.Contains(folder.ToLower())) {
				return currentAddMode;
			}
			string[] files, subfolders;
			try {
				files = Directory.GetFiles(folder, "*", System.IO.SearchOption.TopDirectoryOnly);
				subfolders = Directory.GetDirectories(folder, "*", System.IO.SearchOption.TopDirectoryOnly);
			} catch (IOException) {
				return currentAddMode;
			}
			// Only folders at depths 0 to 2 update ProgressTxt; deeper folders leave the last
			// shown path.
			if (level < 3) {
				this.Dispatcher.Invoke(() => {
					                       	ProgressTxt.Content = folder;
					                       });
			}
			string ext;
			foreach (var file in files) {
				if (stopRequest == true) {
					break;
				}
				try {
					FileAttributes fa = File.GetAttributes(file);
					// Hidden, system and directory entries are skipped.
					if ((fa & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System | System.IO.FileAttributes.Directory)) == 0) 
					{
						// For example "C:\data\clip.MP4" gives ext "mp4", while a name ending in
						// "." gives an empty ext and is skipped.
						int dotPoint = file.LastIndexOf('.');
						if (dotPoint > 0) 
						{
							ext = file.Substring(dotPoint + 1).ToLower();
							if (ext.Length > 0)
							{
								// AddContent is reached only for listed extensions, and only a
								// true return counts as an addition.
								if ((extensionList.Contains(ext) == true) && 
								    (mainWindow.AddContent(volumeSerial, file, ref currentAddMode, true) == true)) {
									modified = true;
									addCount++;
									// Invoke blocks the worker until the UI thread has updated the
									// count.
									this.Dispatcher.Invoke(() => {
										ShowCount();
									});
								}
							}
						}
					}
				} catch (Exception ex){
					// A failure on one file is logged, and the loop moves on to the next file.
					MainWindow.logger.Warn(ex.Message);
				}
			}
			foreach (var subfolder in subfolders) {
				if (stopRequest == true) {
					break;
				}
				try {
					FileAttributes dfa = File.GetAttributes(subfolder);
					// Hidden or system subfolders are not entered.
					if ((dfa & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) == 0)
					{
						currentAddMode = ScanFolder(volumeSerial, level + 1, subfolder, currentAddMode);
					}
				} catch (Exception ex){
					MainWindow.logger.Warn(ex.Message);
				}
			}
			return currentAddMode;
		}
	}
}
