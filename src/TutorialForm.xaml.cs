/*
 * Shows the first-run steps. Its buttons call MainWindow's scan, setting and password menu
 * handlers directly, passing the button's sender and arguments through. ShowMe reports the
 * checkbox, and an unset box counts as unchecked.
 */
namespace JetFiler
{
	/// <summary>
	/// 最初の手順。ボタンはメインウィンドウのメニューと同じことをする
	/// </summary>
	public partial class TutorialForm
	{
		private MainWindow mainWindow;

		public bool ShowMe {
			get { return this.ShowMeCB.IsChecked.Equals(true); }
		}

		public TutorialForm(MainWindow _mainWindow) {
			this.mainWindow = _mainWindow;
			this.InitializeComponent();
		}
		private void ScanBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			this.mainWindow.MenuItemScan_Click(sender, e);
		}
		private void SettingBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			this.mainWindow.MenuItemSetting_Click(sender, e);
		}
		private void PasswordBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			this.mainWindow.MenuItemPassword_Click(sender, e);
		}
	}
}
