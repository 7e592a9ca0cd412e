/*
 * Exercises Volumes, which merges the volumes registered in the data set with the drive list
 * passed in as currently connected. Registered volumes survive a restart even when their drive is
 * absent, and then report an empty mount point. Network computers are keyed by name, compared
 * without regard to case. The last test runs FindMissingContent, which marks rows missing only
 * when their volume can be reached.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JetFiler.Tests
{
	public class VolumesTests : DataFolder
	{
		private static VolumeItem Local(string mountPoint, string serial, string label)
		{
			return new VolumeItem { driveType = DriveType.Removable, mountPoint = mountPoint, volumeSerial = serial, volumeLabel = label };
		}

		/// <summary>
		/// A network entry carries the computer name as its mount point and has no serial.
		/// </summary>
		private static VolumeItem Network(string computer)
		{
			return new VolumeItem { driveType = DriveType.Network, mountPoint = computer };
		}

		[Fact]
		public void RegisteredVolumeKeepsItsSerialWhileUnplugged()
		{
			var myDataSet = Open();
			var usb = Local("E:", "0000ABCD", "USB");
			var volumes = new Volumes(myDataSet, new List<VolumeItem> { usb, Local("C:", "11112222", "System") });
			volumes.AddToVolumeTable(usb);
			// The second registration adds nothing: after the restart, Count is 2 (the registered
			// stick plus the connected C:), not 3.
			volumes.AddToVolumeTable(usb);

			// Started again with the stick out: it stays in the list, without a drive.
			volumes = new Volumes(myDataSet, new List<VolumeItem> { Local("C:", "11112222", "System") });
			Assert.Equal(2, volumes.Count);
			// An unplugged registered volume and an unknown serial both give an empty letter, but
			// the registered one keeps its label.
			Assert.Equal("", volumes.SerialToDriveLetter("0000ABCD"));
			Assert.Equal("USB", volumes.GetVolumeLabel("0000ABCD"));
			Assert.Equal("", volumes.FindVolume("0000ABCD").mountPoint);
			Assert.Equal("C:", volumes.SerialToDriveLetter("11112222"));
			Assert.Equal("", volumes.SerialToDriveLetter("33334444"));

			// Plugged in as another letter.
			Assert.True(volumes.Reload(new List<VolumeItem> { Local("F:", "0000ABCD", "USB"), Local("C:", "11112222", "System") }));
			Assert.Equal("F:", volumes.SerialToDriveLetter("0000ABCD"));
			Assert.False(volumes.Reload(new List<VolumeItem> { Local("F:", "0000ABCD", "USB"), Local("C:", "11112222", "System") }));
		}

		[Fact]
		public void RemovedDriveIsKeptOnlyWhenRegistered()
		{
			var myDataSet = Open();
			var usb = Local("E:", "0000ABCD", "USB");
			var volumes = new Volumes(myDataSet, new List<VolumeItem> { usb, Local("G:", "55556666", "Card") });
			volumes.AddToVolumeTable(usb);

			// The trailing backslash is accepted. The registered E: stays with its letter cleared,
			// while the unregistered G: is dropped, taking Count from 2 to 1. An unknown H:
			// returns false.
			Assert.True(volumes.RemoveDrive(@"E:\"));
			Assert.Equal(2, volumes.Count);
			Assert.Equal("", volumes.SerialToDriveLetter("0000ABCD"));
			Assert.True(volumes.RemoveDrive(@"G:\"));
			Assert.Equal(1, volumes.Count);
			Assert.False(volumes.RemoveDrive(@"H:\"));
		}

		[Fact]
		public void NetworkComputerIsFoundByItsName()
		{
			var myDataSet = Open();
			var volumes = new Volumes(myDataSet, new List<VolumeItem> { Local("C:", "11112222", "System") });

			// A UNC path yields a fresh entry named after the computer, with an empty serial.
			var volume = volumes.PathToVolume(@"\\nas\share\movie.mp4");
			Assert.Equal("nas", volume.mountPoint);
			Assert.Equal("", volume.volumeSerial);
			volumes.AddToVolumeTable(volume);

			volumes = new Volumes(myDataSet, new List<VolumeItem>());
			// After a restart with no drives, the registered computer is still known, matched
			// case-insensitively.
			Assert.True(volumes.IsNetworkDrive("NAS"));
			Assert.Null(volumes.FindVolume("nas"));
			Assert.Equal(@"\\nas", volumes.SerialToDriveLetter("nas"));
			Assert.Equal("", volumes.SerialToDriveLetter(""));
			// PathToVolume hands back the registered instance itself.
			Assert.Same(volumes[0], volumes.PathToVolume(@"\\NAS\other\a.mp4"));
		}

		[Fact]
		public void PathGivesTheVolumeOfItsDrive()
		{
			var volumes = new Volumes(Open(), new List<VolumeItem> { Local("C:", "11112222", "System") });
			// The drive letter matches regardless of case. An unknown letter or a path without a
			// drive gives null.
			Assert.Equal("11112222", volumes.PathToVolume(@"c:\videos\a.mp4").volumeSerial);
			Assert.Null(volumes.PathToVolume(@"D:\videos\a.mp4"));
			Assert.Null(volumes.PathToVolume("a.mp4"));
		}

		/// <summary>
		/// Cleanup: only files of a connected volume that are not there any more.
		/// </summary>
		[Fact]
		public void CleanupFindsMissingFilesOfConnectedVolumesOnly()
		{
			var myDataSet = Open();
			// The path is built as MainWindow builds it; here the backslashes are part of the file's name.
			var drive = Path.Combine(folder, "drive");
			File.WriteAllText(drive + @"\v\kept.mp4", "");
			var volumes = new Volumes(myDataSet, new List<VolumeItem> { Local(drive, "0000ABCD", "USB") });
			volumes.AddToVolumeTable(Network("nas"));
			// Only the share \\nas\share can be reached; \\nas\off is switched off.
			Directory.CreateDirectory(Path.Combine(folder, @"\\nas\share"));

			// Of the five rows, kept exists, unplugged belongs to a serial that is neither
			// connected nor registered, and offline points at a share folder that was never
			// created.
			var kept = Item("0000ABCD", @"\v", "kept.mp4");
			var gone = Item("0000ABCD", @"\v", "gone.mp4");
			var unplugged = Item("99998888", @"\v", "gone.mp4");
			var goneFromShare = Item("nas", @"\share\v", "gone.mp4");
			var offline = Item("nas", @"\off\v", "gone.mp4");
			foreach (var item in new[] { kept, gone, unplugged, goneFromShare, offline }) {
				myDataSet.InsertContentRow(item);
			}
			myDataSet.UpdateContentTable();

			var current = Directory.GetCurrentDirectory();
			// Share paths are relative names here, so they must resolve against the data folder
			// during the search. The old directory is restored before the asserts.
			Directory.SetCurrentDirectory(folder);
			var missing = myDataSet.FindMissingContent(volumes);
			Directory.SetCurrentDirectory(current);
			// Only the unreachable-volume rows are skipped, and the result follows insertion
			// order.
			Assert.Equal(new[] { gone.guid.ToString(), goneFromShare.guid.ToString() }, missing.ConvertAll(m => m.guid));
			Assert.Equal(drive, missing[0].drive);

			myDataSet.DeleteContent(missing);
			myDataSet.ReloadContentTable(null, true);
			// Deleting the two missing rows leaves kept, unplugged and offline.
			Assert.Equal(3, myDataSet.contentTable.Rows.Count);
			Assert.Null(myDataSet.FindGuid(gone));
		}
	}
}
