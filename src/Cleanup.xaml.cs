/*
 * Dialog that lists catalog rows whose files can no longer be found and removes them on OK. The
 * constructor refreshes MainWindow.volumes and asks MyDataSet.FindMissingContent for the list. OK
 * deletes those rows in the database, then each row's thumbnail file, and sets modified for the
 * caller.
 */
using System;
using System.Collections.Generic;

namespace JetFiler
{
	/// <summary>
	/// 接続中のボリュームから消えたファイルを一覧にし、OK でその行とサムネイルを削除する。
	/// 未接続のボリュームのファイルはそのまま
	/// </summary>
	public partial class Cleanup
	{
		/// <summary>
		/// True only after OK has deleted rows, so the caller knows to reload its view.
		/// </summary>
		public bool modified { get; private set; }
		private MainWindow mainWindow;
		private List<DeleteItem> missingList;

		public Cleanup(MainWindow _mainWindow) {
			this.modified = false;
			this.mainWindow = _mainWindow;
			this.InitializeComponent();
			// Volumes are reloaded first, so serials map to the drives that are connected right
			// now.
			MainWindow.volumes.Reload();
			this.missingList = this.mainWindow.myDataSet.FindMissingContent(MainWindow.volumes);
			this.MissingListView.ItemsSource = this.missingList;
			this.MessageTxt.Text = String.Format("見つからないファイルが {0} 件あります。", this.missingList.Count);
			// With no missing files there is nothing to delete, so OK stays disabled.
			this.OKBtn.IsEnabled = this.missingList.Count > 0;
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			// Rows are deleted straight from the database in one transaction. contentTable is not
			// changed here.
			this.mainWindow.myDataSet.DeleteContent(this.missingList);
			foreach (var item in this.missingList) {
				try {
					System.IO.File.Delete(MainWindow.setting.GetThumbnailPath(item.guid));
				} catch (Exception ex) {
					// A thumbnail that cannot be deleted is only logged, and the other thumbnails
					// are still processed.
					MainWindow.logger.Warn(ex.Message);
				}
			}
			this.modified = true;
			DialogResult = true;
		}
	}
}
