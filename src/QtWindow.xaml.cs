/*
 * Hosts a QuickTime ActiveX control inside a WPF window through a WindowsFormsHost and plays URLs
 * in it. The control exists only after Window_Loaded, so Play stores its URL in pendingUrl and
 * Window_Loaded replays it. Closing is cancelled and turned into Hide unless CloseActual set
 * closeActual first, which lets the same window be shown again.
 */
using System;
using QTOControlLib;
using QTOLibrary;

namespace JetFiler
{
	public partial class QtWindow
	{
		public const int REGDB_E_CLASSNOTREG = -2147221164;
		private bool closeActual;
		private AxQTOControlLib.AxQTControl axQt;
		/// <summary>
		/// The URL that Play got before Window_Loaded created the control.
		/// </summary>
		private string pendingUrl;
		public QtWindow() {
			this.closeActual = false;
			this.InitializeComponent();
		}
		private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
			var host = new System.Windows.Forms.Integration.WindowsFormsHost();
			try {
				this.axQt = new AxQTOControlLib.AxQTControl();
				host.Child = this.axQt;
				this.QtGrid.Children.Add(host);
				// Reading Handle creates the control's window right away, so creation errors are
				// raised inside this try.
				IntPtr wkHandle = this.axQt.Handle;
			} catch (System.Runtime.InteropServices.COMException error) {
				// With axQt left null, Play and QtGrid_SizeChanged do nothing.
				this.axQt = null;
				string errorMessage;
				if (error.ErrorCode == REGDB_E_CLASSNOTREG) {
					errorMessage = "QuickTime Playerがインストールされていません。";
				} else {
					errorMessage = error.ToString();
				}
				System.Windows.MessageBox.Show(errorMessage, "Error");
			}
			if (this.pendingUrl != null) {
				this.Play(this.pendingUrl);
			}
		}
		public void Play(string url) {
			// Show() raises Loaded only later, so the first Play comes before the control exists.
			this.pendingUrl = url;
			if (this.axQt != null) {
				try {
					this.axQt.Sizing = QTSizingModeEnum.qtMovieFitsControl;
					this.axQt.URL = url;
					if (this.axQt.Movie != null) {
						((IQTMovie)this.axQt.Movie).Play(1);
					}
				} catch (System.Runtime.InteropServices.COMException error) {
					System.Windows.MessageBox.Show("QuickTime Playerの実行に失敗しました。" + error.ToString(), "Error");
				}
			}
		}
		/// <summary>
		/// On every grid resize the hosted control is hidden and shown again.
		/// </summary>
		private void QtGrid_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
			if (this.axQt != null) {
				this.axQt.Visible = false;
				this.axQt.Visible = true;
			}
		}
		public void CloseActual() {
			closeActual = true;
			this.Close();
		}
		/// <summary>
		/// The movie is stopped and the window hidden on every close attempt, including the one
		/// started by CloseActual; any error from Stop is ignored.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if (closeActual == false) {
				e.Cancel = true;
			}
			if (this.axQt != null) {
				if (this.axQt.Movie != null) {
					try {
						((IQTMovie)this.axQt.Movie).Stop();
					} catch (System.Exception) {
					}
				}
			}
			this.Hide();
		}
	}
}
