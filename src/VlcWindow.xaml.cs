/*
 * Plays media through libvlc into a Windows Forms panel hosted in the window's grid. libvlc is
 * loaded on the first Play, from the registry's install folder or the default Program Files
 * folder, and Play does nothing while loading fails. Closing only stops playback and hides the
 * window. CloseActual sets the flag that lets the close go through and disposes the player and
 * libvlc.
 */
using System;
using System.IO;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace JetFiler
{
	/// <summary>
	/// インストール済みの VLC の libvlc で、WindowsFormsHost の中の Windows Forms のパネルに再生するプレイヤー。
	/// 閉じても隠すだけで、CloseActual で本当に閉じる
	/// </summary>
	public partial class VlcWindow
	{
		private bool closeActual;
		private System.Windows.Forms.Panel panel;
		private LibVLC libVLC;
		private MediaPlayer mediaPlayer;

		public VlcWindow() {
			this.closeActual = false;
			this.InitializeComponent();
			var host = new System.Windows.Forms.Integration.WindowsFormsHost();
			this.panel = new System.Windows.Forms.Panel();
			this.panel.BackColor = System.Drawing.Color.Black;
			// libvlc draws into a native window handle, which the hosted panel supplies.
			host.Child = this.panel;
			this.VlcGrid.Children.Add(host);
		}
		/// <summary>
		/// VLC のインストール先。レジストリになければ既定のフォルダ
		/// </summary>
		private static string FindVlcFolder() {
			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VideoLAN\VLC")) {
				var folder = key == null ? null : key.GetValue("InstallDir") as string;
				if (folder != null) {
					return folder;
				}
			}
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", "VLC");
		}
		/// <summary>
		/// 最初の再生のときに libvlc を読み込む。VLC がなければそう表示する
		/// </summary>
		private bool CreatePlayer() {
			try {
				Core.Initialize(FindVlcFolder());
				this.libVLC = new LibVLC();
				this.mediaPlayer = new MediaPlayer(this.libVLC);
				return true;
			} catch (VLCException) {
				System.Windows.MessageBox.Show("VLC media playerがインストールされていません。", "Error");
				return false;
			}
		}
		public void Play(string url) {
			if (this.mediaPlayer == null && !CreatePlayer()) {
				return;
			}
			this.Title = Path.GetFileName(url);
			this.mediaPlayer.Hwnd = this.panel.Handle;
			// The Media object is disposed as soon as it has been handed to the player.
			using (var media = new Media(this.libVLC, url, FromType.FromPath)) {
				this.mediaPlayer.Play(media);
			}
		}
		public void CloseActual() {
			closeActual = true;
			this.Close();
		}
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if (closeActual == false) {
				e.Cancel = true;
			}
			if (this.mediaPlayer != null) {
				this.mediaPlayer.Stop();
				if (closeActual) {
					// The player is disposed before the LibVLC instance it was created from.
					this.mediaPlayer.Dispose();
					this.libVLC.Dispose();
				}
			}
			this.Hide();
		}
	}
}
