/*
 * Shows the program name and version read from the executing assembly's name.
 */
using System.Reflection;

namespace JetFiler
{
	public partial class VersionForm
	{
		public VersionForm() {
			this.InitializeComponent();
			var name = Assembly.GetExecutingAssembly().GetName();
			this.NameTxt.Text = name.Name;
			this.VersionTxt.Text = "バージョン " + name.Version;
		}
	}
}
