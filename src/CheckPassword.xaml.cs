/*
 * Dialog that asks for the password at startup. It hashes the entered text with Common.MD5Hash and
 * compares the result with two stored hashes: the password and the id. A match on the id also sets
 * ResetPassword so the caller can set a new password.
 */
namespace JetFiler
{
	/// <summary>
	/// 起動時にパスワードを確かめる。ライセンス登録済みなら、ライセンスキーでパスワードを設定し直せる
	/// </summary>
	public partial class CheckPassword
	{
		/// <summary>
		/// Stored hash, in the same lowercase hex form that Common.MD5Hash returns.
		/// </summary>
		private string password;
		private string id;

		/// <summary>
		/// パスワードの代わりにライセンスキーが入力された
		/// </summary>
		public bool ResetPassword { get; private set; }

		public CheckPassword(string password, string id) {
			this.password = password;
			this.id = id;
			this.InitializeComponent();
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			// The input is never compared as plain text; only the hashes are compared.
			var hash = Common.MD5Hash(this.PassEdit.Password);
			if (hash.Equals(this.password)) {
				DialogResult = true;
			} else if (this.id.Length > 0 && hash.Equals(this.id)) {
				this.ResetPassword = true;
				DialogResult = true;
			} else {
				System.Windows.Forms.MessageBox.Show("パスワードが違います。もう一度入力してください。", "Error",
				                System.Windows.Forms.MessageBoxButtons.OK,
				                System.Windows.Forms.MessageBoxIcon.Error);
				// On a wrong entry the dialog stays open with an empty box, so the user can try
				// again.
				this.PassEdit.Clear();
			}
		}
	}
}
