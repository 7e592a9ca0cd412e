/*
 * Reads the settings from Setting.xml in the application data folder with XmlSerializer, or starts
 * from defaults on a first run, and writes them back with Save. It also builds paths inside the
 * data folder and looks up the player for a file extension. The constructor creates the Thumbnails
 * folder first, so the data folder must already be known. The extension list stays empty until
 * LoadExtensionTable fills it from the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace JetFiler
{
	/// <summary>
	/// 設定ファイル (アプリケーションデータフォルダの Setting.xml) の中身
	/// </summary>
	public partial class SettingRoot
	{
		public int topCount = 10;
		public List<ContentColumnInfo> ColumnInfo = new List<ContentColumnInfo>();
		/// <summary>
		/// 登録したライセンスキーのハッシュ。未登録なら ""
		/// </summary>
		public string id = "";
		/// <summary>
		/// 初回起動日時の DateTime.ToBinary()。体験期間はここから数える
		/// </summary>
		public long hash;
		/// <summary>
		/// パスワードの MD5Hash。なければ ""
		/// </summary>
		public string password = "";
		public bool tutorial = true;
		/// <summary>
		/// 0 はマウスオーバーでプレビューしない。1 キーなし、2 Shift、3 Ctrl、4 Alt
		/// </summary>
		public int autoPreview;
		/// <summary>
		/// PlayMode の値
		/// </summary>
		public int playMode = (int)PlayMode.DEFAULT;
	}

	public partial class SettingInfo
	{
		public SettingRoot xmlRoot;
		public bool firstRun;
		public List<ExtensionItem> extensions = new List<ExtensionItem>();

		public SettingInfo()
		{
			Directory.CreateDirectory(Path.Combine(appDataFolder, "Thumbnails"));
			var path = SettingPath;
			// A missing settings file marks a first run, and only then is the trial start time
			// stamped into hash. A malformed file makes Deserialize throw out of the constructor.
			firstRun = !File.Exists(path);
			if (firstRun) {
				xmlRoot = new SettingRoot();
				xmlRoot.hash = DateTime.Now.ToBinary();
			} else {
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
					xmlRoot = (SettingRoot)new XmlSerializer(typeof(SettingRoot)).Deserialize(stream);
				}
			}
		}

		public string appDataFolder
		{
			get { return MyDataSet.appDataFolder; }
		}

		/// <summary>
		/// プログラム (.exe) のフォルダ。ffmpeg.exe もここに置く
		/// </summary>
		public string appFolder
		{
			// Trailing separators are trimmed, so C:\App\ becomes C:\App.
			get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
		}

		private string SettingPath
		{
			get { return Path.Combine(appDataFolder, "Setting.xml"); }
		}

		public string GetThumbnailPath(string guid)
		{
			return Path.Combine(appDataFolder, "Thumbnails", guid + ".jpg");
		}

		public void LoadExtensionTable(MyDataSet myDataSet)
		{
			extensions = myDataSet.LoadExtensionTable();
		}

		/// <summary>
		/// 拡張子 (ドットなしの小文字) のプレイヤーとコマンドライン
		/// </summary>
		public bool FindExtensionInfo(string ext, out PlayerType playerType, out string playerArgs)
		{
			// The first entry whose ext matches exactly, case included, wins. Without a match, the
			// out values fall back to PLAYER_WMP and an empty command line.
			foreach (var item in extensions) {
				if (item.ext.Equals(ext)) {
					playerType = item.playerType;
					playerArgs = item.playerArgs;
					return true;
				}
			}
			playerType = PlayerType.PLAYER_WMP;
			playerArgs = "";
			return false;
		}

		internal void Save()
		{
			// FileMode.Create truncates any existing file, so the whole SettingRoot is rewritten
			// each time.
			using (var stream = new FileStream(SettingPath, FileMode.Create, FileAccess.Write)) {
				new XmlSerializer(typeof(SettingRoot)).Serialize(stream, xmlRoot);
			}
		}
	}
}
