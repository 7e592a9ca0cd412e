/*
 * Builds the volume list from the main window's database and the drives connected now.
 */
namespace JetFiler
{
	public partial class Volumes
	{
		public Volumes(MainWindow mainWindow) : this(mainWindow.myDataSet, GetCurrentDrive())
		{
		}
	}
}
