/*
 * Shows the program name and version, taken from the executing assembly's name, while the program
 * starts.
 */
using System.Reflection;

namespace JetFiler
{
	/// <summary>
	/// 起動中に表示する。MainWindow のタイマーが閉じる
	/// </summary>
	public partial class SplashForm
	{
		public SplashForm() {
			this.InitializeComponent();
			var name = Assembly.GetExecutingAssembly().GetName();
			this.NameTxt.Text = name.Name;
			this.VersionTxt.Text = "バージョン " + name.Version;
		}
	}
}
