/*
 * Plays a file in the window's MediaElement and reports playback errors in a message box. Closing
 * stops playback and hides the window, and only CloseActual lets the close go through.
 */
using System;

namespace JetFiler
{
	/// <summary>
	/// WPF の MediaElement で再生するプレイヤー。閉じても隠すだけで、CloseActual で本当に閉じる
	/// </summary>
	public partial class WmpWindow
	{
		private bool closeActual;

		public WmpWindow() {
			this.closeActual = false;
			this.InitializeComponent();
		}
		public void Play(string url) {
			this.Title = System.IO.Path.GetFileName(url);
			// new Uri needs an absolute path, and a relative one throws UriFormatException.
			this.Player.Source = new Uri(url);
			this.Player.Play();
		}
		private void Player_MediaFailed(object sender, System.Windows.ExceptionRoutedEventArgs e) {
			System.Windows.MessageBox.Show("再生に失敗しました。" + e.ErrorException.Message, "Error");
		}
		public void CloseActual() {
			closeActual = true;
			this.Close();
		}
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if (closeActual == false) {
				e.Cancel = true;
			}
			this.Player.Stop();
			this.Hide();
		}
	}
}
