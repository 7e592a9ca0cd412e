/*
 * Settings dialog. It edits a copy of the extension list in a grid, plus the play mode, auto
 * preview and quick count held in MainWindow.setting. Nothing changes until OK passes validation.
 * OK then saves the extensions to the database, reloads them into the settings, and writes the
 * three choices into setting.xmlRoot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JetFiler
{
	/// <summary>
	/// 拡張子とプレイヤー、再生方法、マウスオーバーのプレビュー、クイックの件数を設定する
	/// </summary>
	public partial class SettingForm
	{
		private MyDataSet myDataSet;
		private ObservableCollection<ExtensionItem> extensionList;

		public SettingForm(MyDataSet _myDataSet) {
			this.myDataSet = _myDataSet;
			this.InitializeComponent();
			// Maps each player type to the label shown in the player column's drop-down.
			this.PlayerColumn.ItemsSource = new Dictionary<PlayerType, string> {
				{ PlayerType.PLAYER_WMP, "Windows Media Player" },
				{ PlayerType.PLAYER_FLASH, "ブラウザ" },
				{ PlayerType.PLAYER_QT, "QuickTime" },
				{ PlayerType.PLAYER_VLC, "VLC" },
				{ PlayerType.PLAYER_OTHER, "その他のコマンド" }
			};
			// The combo box indexes are stored directly as the setting values, so the item order
			// in the XAML must match those numbers.
			this.PlayModeCB.SelectedIndex = MainWindow.setting.xmlRoot.playMode;
			this.AutoPreviewCB.SelectedIndex = MainWindow.setting.xmlRoot.autoPreview;
			this.TopCountEdit.Text = MainWindow.setting.xmlRoot.topCount.ToString();
		}
		/// <summary>
		/// 編集するのは写しなので、キャンセルすれば元のまま
		/// </summary>
		public void LoadTable(List<ExtensionItem> extensions) {
			// The items are copied, so edits in the grid do not reach the caller's list unless OK
			// saves them.
			this.extensionList = new ObservableCollection<ExtensionItem>();
			foreach (var item in extensions) {
				var copy = new ExtensionItem();
				copy.ext = item.ext;
				copy.playerType = item.playerType;
				copy.playerArgs = item.playerArgs;
				this.extensionList.Add(copy);
			}
			this.ExtensionGrid.ItemsSource = this.extensionList;
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			int topCount;
			// The count is checked first, so bad input leaves both the database and the settings
			// unchanged.
			if (!int.TryParse(this.TopCountEdit.Text, out topCount) || topCount <= 0) {
				System.Windows.Forms.MessageBox.Show("クイックの件数には 1 以上の数を入力してください。", "Error",
				                System.Windows.Forms.MessageBoxButtons.OK,
				                System.Windows.Forms.MessageBoxIcon.Error);
				return;
			}
			// Commits a cell that is still being edited, so its value is included in the save.
			this.ExtensionGrid.CommitEdit();
			var list = new List<ExtensionItem>();
			foreach (var item in this.extensionList) {
				// 拡張子はドットなしの小文字
				item.ext = (item.ext ?? "").Trim().TrimStart('.').ToLower();
				if (item.ext.Length > 0) {
					list.Add(item);
				}
			}
			this.myDataSet.SaveExtensionTable(list);
			// Reloading from the database picks up the extension changes that were just saved.
			MainWindow.setting.LoadExtensionTable(this.myDataSet);
			MainWindow.setting.xmlRoot.playMode = this.PlayModeCB.SelectedIndex;
			MainWindow.setting.xmlRoot.autoPreview = this.AutoPreviewCB.SelectedIndex;
			MainWindow.setting.xmlRoot.topCount = topCount;
			DialogResult = true;
		}
	}
}
