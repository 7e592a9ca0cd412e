/*
 * Dialog that confirms removing the selected items from the catalog. It shows the item count and
 * exposes whether files should be deleted too.
 */
using System;

namespace JetFiler
{
	/// <summary>
	/// 選んだ項目をカタログから外すことを確かめる。DeleteAll はファイルも削除する
	/// </summary>
	public partial class DeleteForm
	{
		public bool DeleteAll {
			// IsChecked is a nullable bool, so an unset (null) checkbox counts as false.
			get { return this.DeleteAllCB.IsChecked.Equals(true); }
		}

		public DeleteForm(int count) {
			this.InitializeComponent();
			this.MessageTxt.Text = String.Format("{0} 件の項目を削除します。よろしいですか？", count);
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			DialogResult = true;
		}
	}
}
