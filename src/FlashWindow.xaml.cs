/*
 * Reusable player window that shows a file in the WPF WebBrowser. Play navigates to the given URL.
 * Closing the window normally only blanks and hides it, so the same instance can be shown again;
 * CloseActual is the only way to really close it.
 */
using System;

namespace JetFiler
{
	/// <summary>
	/// WPF の WebBrowser でファイルを表示するプレイヤー。閉じても隠すだけで、CloseActual で本当に閉じる
	/// </summary>
	public partial class FlashWindow
	{
		private bool closeActual;

		public FlashWindow() {
			this.closeActual = false;
			this.InitializeComponent();
		}
		public void Play(string url) {
			this.Title = System.IO.Path.GetFileName(url);
			this.Browser.Navigate(new Uri(url));
		}
		public void CloseActual() {
			closeActual = true;
			this.Close();
		}
		/// <summary>
		/// 空のページに移って再生を止める
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// A normal close is cancelled, so the window survives for the next Play.
			if (closeActual == false) {
				e.Cancel = true;
				this.Browser.Navigate("about:blank");
			}
			// Hide runs on both paths, so the window also disappears right away when it is really
			// closing.
			this.Hide();
		}
	}
}
