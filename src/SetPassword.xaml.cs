/*
 * A password dialog that closes with DialogResult true only when both boxes hold the same text;
 * otherwise it shows an error and stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace JetFiler
{
	public partial class SetPassword
	{
		public SetPassword(bool existPassword) {
			this.InitializeComponent();
			if (existPassword) {
				// The placeholder fills only the first box, so OK fails until both boxes are
				// retyped to match.
				this.Pass1Edit.Password = "*****";
			}
		}
		private void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			if (this.Pass1Edit.Password.Equals(this.Pass2Edit.Password)) {
				DialogResult = true;
			} else {
				System.Windows.Forms.MessageBox.Show("パスワードが一致しません。もう一度入力してください。", "Error", 
				                System.Windows.Forms.MessageBoxButtons.OK, 
				                System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
	}
}
