using System;

namespace JetFiler
{
	/// <summary>
	/// 体験期間の残り日数を表示し、ライセンスキーを受け付ける。キーはライセンスサーバーが認めたものだけを登録する
	/// </summary>
	public partial class LicenseForm
	{
		/// <summary>
		/// 認められたライセンスキーの MD5Hash
		/// </summary>
		public string licenseHash { get; private set; }

		public LicenseForm(int freeDays) {
			this.licenseHash = "";
			this.InitializeComponent();
			this.FreeDaysTxt.Text = String.Format("体験版です。あと {0} 日お使いいただけます。", freeDays);
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			// The same trimmed text is both verified and hashed, so surrounding spaces don't
			// change the hash.
			var key = this.KeyEdit.Text.Trim();
			if (LicenseServer.Verify(key)) {
				// Only the hash is kept, not the key itself.
				this.licenseHash = Common.MD5Hash(key);
				DialogResult = true;
			} else {
				// The dialog stays open so another key can be entered.
				System.Windows.Forms.MessageBox.Show("ライセンスキーを認証できませんでした。", "Error",
				                System.Windows.Forms.MessageBoxButtons.OK,
				                System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
	}
}
