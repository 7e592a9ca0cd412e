/*
 * Asks whether an already-registered file is added again or skipped, and whether the choice
 * applies to all remaining files. The caller reads addMode after the dialog closes.
 */
namespace JetFiler
{
	/// <summary>
	/// 登録済みのファイルを追加し直すか (ADD、サムネイルだけ作り直す)、飛ばすか (SKIP) を選ばせる
	/// </summary>
	public partial class SkipForm
	{
		public AddMode addMode { get; private set; }

		public SkipForm(string path) {
			// ADD is the result if the dialog is closed without either button.
			this.addMode = AddMode.ADD;
			this.InitializeComponent();
			this.PathEdit.Text = path;
		}
		private void AddBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			this.addMode = this.AllCB.IsChecked.Equals(true) ? AddMode.ADD_ALL : AddMode.ADD;
			DialogResult = true;
		}
		private void SkipBtn_Click(object sender, System.Windows.RoutedEventArgs e) {
			this.addMode = this.AllCB.IsChecked.Equals(true) ? AddMode.SKIP_ALL : AddMode.SKIP;
			DialogResult = true;
		}
	}
}
