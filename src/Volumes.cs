/*
 * Keeps one list that merges the volumes registered in the database with the drives connected now.
 * A local volume is identified by an eight-digit hex serial and mounted at a drive letter such as
 * C:. A network volume is identified by its computer name, which is also its mount point. Every
 * change rebuilds the list through Reload(connected), which rereads the volume table and reports
 * whether the result differs. A disconnected local volume keeps an empty mountPoint, and lookups
 * by mount point skip it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JetFiler
{
	/// <summary>
	/// 登録済みのボリューム (未接続なら mountPoint が空) と、まだ登録していない接続中のボリュームの一覧
	/// </summary>
	public partial class Volumes
	{
		private MyDataSet myDataSet;
		private List<VolumeItem> list = new List<VolumeItem>();

		internal Volumes(MyDataSet myDataSet, List<VolumeItem> connected)
		{
			this.myDataSet = myDataSet;
			Reload(connected);
		}

		public int Count
		{
			get { return list.Count; }
		}

		public VolumeItem this[int index]
		{
			get { return list[index]; }
		}

		/// <summary>
		/// 今接続しているボリューム。ローカルドライブはラベルとシリアル、ネットワークドライブはそのコンピュータ
		/// </summary>
		public static List<VolumeItem> GetCurrentDrive()
		{
			var result = new List<VolumeItem>();
			foreach (var drive in DriveInfo.GetDrives()) {
				var volume = ReadDrive(drive);
				// Several drives mapped to shares of one computer give the same mount point, so
				// only the first is kept. Drives that are not ready or can't be read are dropped.
				if (volume != null && FindMountPoint(result, volume.mountPoint) == null) {
					result.Add(volume);
				}
			}
			return result;
		}

		private static VolumeItem ReadDrive(DriveInfo drive)
		{
			if (!drive.IsReady) {
				return null;
			}
			var volume = new VolumeItem();
			volume.driveType = drive.DriveType;
			volume.volumeLabel = drive.VolumeLabel;
			var name = drive.Name.TrimEnd('\\');
			if (drive.DriveType == DriveType.Network) {
				// \\server\share からコンピュータ名を取り出す
				var remoteName = new StringBuilder(1024);
				var length = remoteName.Capacity;
				// A non-zero return is a failure, and the drive is left out.
				if (WNetGetConnection(name, remoteName, ref length) != 0) {
					return null;
				}
				var unc = remoteName.ToString().TrimStart('\\');
				var posSlash = unc.IndexOf('\\');
				// For example, \\server\share becomes server, and a name with no further backslash
				// is kept whole.
				volume.mountPoint = posSlash > 0 ? unc.Substring(0, posSlash) : unc;
			} else {
				uint serial, maxLength, flags;
				if (!GetVolumeInformation(drive.RootDirectory.FullName, null, 0, out serial, out maxLength, out flags, null, 0)) {
					return null;
				}
				volume.mountPoint = name;
				// The serial is written as eight upper-case hex digits, so 0x1A2B3C4D becomes
				// 1A2B3C4D.
				volume.volumeSerial = serial.ToString("X8");
			}
			return volume;
		}

		/// <summary>
		/// 接続中のボリュームを読み直し、一覧が変わったかを返す
		/// </summary>
		public bool Reload()
		{
			return Reload(GetCurrentDrive());
		}

		internal bool Reload(List<VolumeItem> connected)
		{
			// A registered local volume takes its drive letter from the connected entry with the
			// same serial, or "" when there is none. A registered network volume keeps its stored
			// computer name as its mount point.
			var newList = myDataSet.LoadVolumeTable();
			foreach (var volume in newList) {
				if (volume.driveType != DriveType.Network) {
					var drive = FindSerial(connected, volume.volumeSerial);
					volume.mountPoint = drive == null ? "" : drive.mountPoint;
				}
			}
			foreach (var drive in connected) {
				// A connected drive that is not yet in the table is appended after the registered
				// ones. It is matched by computer name for network drives and by serial otherwise.
				var registered = drive.driveType == DriveType.Network ? FindMountPoint(newList, drive.mountPoint) : FindSerial(newList, drive.volumeSerial);
				if (registered == null) {
					newList.Add(drive);
				}
			}
			var changed = newList.Count != list.Count;
			// The comparison is by position, so the same volumes in a different order also count
			// as a change.
			for (var i = 0; !changed && i < list.Count; i++) {
				changed = newList[i].mountPoint != list[i].mountPoint || newList[i].volumeSerial != list[i].volumeSerial ||
					newList[i].volumeLabel != list[i].volumeLabel || newList[i].driveType != list[i].driveType;
			}
			list = newList;
			return changed;
		}

		private static VolumeItem FindSerial(List<VolumeItem> volumes, string serial)
		{
			return volumes.Find(v => v.driveType != DriveType.Network && v.volumeSerial == serial);
		}

		private static VolumeItem FindMountPoint(List<VolumeItem> volumes, string mountPoint)
		{
			// Entries with an empty mountPoint never match, and case is ignored.
			return volumes.Find(v => v.mountPoint.Length > 0 && String.Equals(v.mountPoint, mountPoint, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// 接続中 (mountPoint がある) のボリューム
		/// </summary>
		private List<VolumeItem> ConnectedVolumes()
		{
			return list.FindAll(v => v.mountPoint.Length > 0);
		}

		/// <summary>
		/// "X:\…" はそのドライブ、"\\computer\…" はそのコンピュータのボリューム。どちらでもなければ null
		/// </summary>
		public VolumeItem PathToVolume(string path)
		{
			if (path.StartsWith(@"\\")) {
				var posSlash = path.IndexOf('\\', 2);
				// Both \\server\share\a.mp4 and \\server give server.
				var computer = posSlash > 0 ? path.Substring(2, posSlash - 2) : path.Substring(2);
				var volume = FindMountPoint(list, computer);
				// An unknown computer gets a new network VolumeItem, which is returned but not
				// added to the list.
				if (volume == null) {
					volume = new VolumeItem();
					volume.driveType = DriveType.Network;
					volume.mountPoint = computer;
				}
				return volume;
			}
			if (path.Length >= 2 && path[1] == ':') {
				// Only the first two characters are used, so C:\videos looks up C:, and a
				// disconnected volume is not found.
				return FindMountPoint(list, path.Substring(0, 2));
			}
			return null;
		}

		/// <summary>
		/// ボリュームをデータベースに登録する (登録済みならそのまま)
		/// </summary>
		public void AddToVolumeTable(VolumeItem volume)
		{
			myDataSet.InsertVolumeRow(volume);
			var connected = ConnectedVolumes();
			// The volume joins the connected set unless a connected entry already has its mount
			// point, so Reload shows it as connected.
			if (FindMountPoint(connected, volume.mountPoint) == null) {
				connected.Add(volume);
			}
			Reload(connected);
		}

		/// <summary>
		/// ローカルボリュームは接続中なら "C:"、未接続なら ""。ネットワークコンピュータは "\\computer"
		/// </summary>
		public string SerialToDriveLetter(string serial)
		{
			var volume = FindVolume(serial);
			if (volume != null) {
				return volume.mountPoint;
			}
			// A name that is no local serial is tried as a network computer name, so server gives
			// \\server.
			if (IsNetworkDrive(serial)) {
				return @"\\" + serial;
			}
			return "";
		}

		public string GetVolumeLabel(string serial)
		{
			var volume = FindVolume(serial);
			return volume == null ? "" : volume.volumeLabel;
		}

		/// <summary>
		/// シリアルのローカルボリューム。ネットワークコンピュータは null
		/// </summary>
		public VolumeItem FindVolume(string serial)
		{
			return FindSerial(list, serial);
		}

		public bool IsNetworkDrive(string name)
		{
			var volume = FindMountPoint(list, name);
			return volume != null && volume.driveType == DriveType.Network;
		}

		/// <summary>
		/// DriveDetector が知らせたドライブ ("E:\") を加え、一覧が変わったかを返す
		/// </summary>
		public bool AddDrive(string drive)
		{
			var volume = ReadDrive(new DriveInfo(drive));
			if (volume == null) {
				return false;
			}
			var connected = ConnectedVolumes();
			// Any earlier entry at the same drive letter is replaced, so a swapped disk does not
			// leave its old serial there.
			connected.RemoveAll(v => String.Equals(v.mountPoint, volume.mountPoint, StringComparison.OrdinalIgnoreCase));
			connected.Add(volume);
			return Reload(connected);
		}

		/// <summary>
		/// DriveDetector が知らせたドライブ ("E:\") を外し、一覧が変わったかを返す
		/// </summary>
		public bool RemoveDrive(string drive)
		{
			// E:\ becomes E:, the form mountPoint holds. After Reload, a registered volume on that
			// letter shows as disconnected.
			var mountPoint = drive.TrimEnd('\\');
			var connected = ConnectedVolumes();
			connected.RemoveAll(v => String.Equals(v.mountPoint, mountPoint, StringComparison.OrdinalIgnoreCase));
			return Reload(connected);
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
			out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
			StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
	}
}
