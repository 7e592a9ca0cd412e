/*
 * Keeps the main window's state and normal-size bounds in the settings, with defaults for a first
 * run, and writes them to the settings file when SerializeWindowState is called.
 */
using System.Windows;

namespace JetFiler
{
	/// <summary>
	/// メインウィンドウの状態と位置
	/// </summary>
	public class MainWindowInfo
	{
		public WindowState state = WindowState.Normal;
		public double Left = 100;
		public double Top = 100;
		public double Width = 1100;
		public double Height = 700;
	}

	public partial class SettingRoot
	{
		public MainWindowInfo Main = new MainWindowInfo();
	}

	public partial class SettingInfo
	{
		/// <summary>
		/// ウィンドウの状態と位置を設定に入れて、設定ファイルに保存する
		/// </summary>
		public void SerializeWindowState(Window window)
		{
			// Minimized is stored as Normal, so only Maximized or Normal is ever stored here.
			xmlRoot.Main.state = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
			// While maximized or minimized, Left, Top, Width and Height describe that state, so
			// RestoreBounds supplies the normal-size rectangle instead.
			var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
			// 閉じた後の RestoreBounds は空なので、前の位置のままにする
			if (!bounds.IsEmpty) {
				xmlRoot.Main.Left = bounds.Left;
				xmlRoot.Main.Top = bounds.Top;
				xmlRoot.Main.Width = bounds.Width;
				xmlRoot.Main.Height = bounds.Height;
			}
			Save();
		}
	}
}
