/*
 * Owns the single SQLite connection and the tables of the catalog database. content is held in one
 * DataTable, contentTable. Rows are added or changed there and written back through a
 * command-builder adapter. The volume and extension tables, and bulk deletes, use direct commands.
 * The constructor opens the connection; CreateTables must run next, because it creates the adapter
 * that UpdateContentTable and Unload use.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace JetFiler
{
	/// <summary>
	/// アプリケーションデータフォルダの SQLite データベース。
	/// content (登録ファイル)、volume (登録ボリューム)、extension (拡張子とプレイヤー) の３テーブル
	/// </summary>
	public class MyDataSet
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(MyDataSet));

		/// <summary>
		/// ログ、データベース、設定、サムネイルを置くフォルダ
		/// </summary>
		public static string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORDENO", "JetFiler");

		private const string SELECT_ALL_CONTENT = "SELECT * FROM content";

		/// <summary>
		/// 新しいデータベースに登録する拡張子とプレイヤー
		/// </summary>
		private static readonly object[,] defaultExtensions = {
			{ "mp4", PlayerType.PLAYER_WMP }, { "m4v", PlayerType.PLAYER_WMP }, { "wmv", PlayerType.PLAYER_WMP },
			{ "avi", PlayerType.PLAYER_WMP }, { "mpg", PlayerType.PLAYER_WMP }, { "mpeg", PlayerType.PLAYER_WMP },
			{ "mov", PlayerType.PLAYER_QT }, { "flv", PlayerType.PLAYER_VLC }, { "mkv", PlayerType.PLAYER_VLC },
			{ "webm", PlayerType.PLAYER_VLC }, { "mp3", PlayerType.PLAYER_WMP }, { "m4a", PlayerType.PLAYER_WMP },
			{ "wma", PlayerType.PLAYER_WMP }, { "wav", PlayerType.PLAYER_WMP }, { "flac", PlayerType.PLAYER_VLC },
			{ "jpg", PlayerType.PLAYER_FLASH }, { "jpeg", PlayerType.PLAYER_FLASH }, { "png", PlayerType.PLAYER_FLASH },
			{ "gif", PlayerType.PLAYER_FLASH }, { "bmp", PlayerType.PLAYER_FLASH }
		};

		/// <summary>
		/// The same instance is refilled on every reload, so anything bound to its DefaultView
		/// keeps working.
		/// </summary>
		public DataTable contentTable;

		private SQLiteConnection connection;
		private SQLiteDataAdapter contentAdapter;
		private SQLiteCommandBuilder contentBuilder;
		/// <summary>
		/// The query last used to fill contentTable; null means the whole table.
		/// </summary>
		private string contentSql;

		public MyDataSet()
		{
			// CreateDirectory does nothing if the folder exists, and without it SQLite could not
			// create the database file.
			Directory.CreateDirectory(appDataFolder);
			connection = new SQLiteConnection("Data Source=" + Path.Combine(appDataFolder, "JetFiler.db"));
			connection.Open();
			contentTable = new DataTable("content");
		}

		public void CreateTables()
		{
			// Checked before the CREATE statements run: a missing extension table marks a fresh
			// database. Defaults are seeded only then, so later edits, including removing every
			// extension, are never overwritten.
			var newDatabase = !TableExists("extension");
			Execute("CREATE TABLE IF NOT EXISTS content (" +
				"guid TEXT PRIMARY KEY, star INTEGER DEFAULT 0, category TEXT DEFAULT '', title TEXT DEFAULT '', " +
				"subtitle TEXT DEFAULT '', comment TEXT DEFAULT '', rating INTEGER DEFAULT 0, created INTEGER DEFAULT 0, " +
				"modified INTEGER DEFAULT 0, registered INTEGER DEFAULT 0, format TEXT DEFAULT '', duration INTEGER DEFAULT 0, " +
				"videosize INTEGER DEFAULT 0, filesize INTEGER DEFAULT 0, keywords TEXT DEFAULT '', playcount INTEGER DEFAULT 0, " +
				"lastplay INTEGER DEFAULT 0, filename TEXT DEFAULT '', folder TEXT DEFAULT '', volumeserial TEXT DEFAULT '', " +
				"mediatype INTEGER DEFAULT 0, haspicture INTEGER DEFAULT 0, videoframerate REAL DEFAULT 0, " +
				"videobitrate INTEGER DEFAULT 0, audiochannels INTEGER DEFAULT 0, audiosamplingrate INTEGER DEFAULT 0, " +
				"audiobitrate INTEGER DEFAULT 0)");
			Execute("CREATE INDEX IF NOT EXISTS content_path ON content (volumeserial, folder, filename)");
			Execute("CREATE TABLE IF NOT EXISTS volume (volumeserial TEXT PRIMARY KEY, volumelabel TEXT DEFAULT '', drivetype INTEGER DEFAULT 0)");
			Execute("CREATE TABLE IF NOT EXISTS extension (ext TEXT PRIMARY KEY, playertype INTEGER DEFAULT 0, playerargs TEXT DEFAULT '')");
			if (newDatabase) {
				var list = new List<ExtensionItem>();
				for (var i = 0; i < defaultExtensions.GetLength(0); i++) {
					var item = new ExtensionItem();
					item.ext = (string)defaultExtensions[i, 0];
					item.playerType = (PlayerType)defaultExtensions[i, 1];
					list.Add(item);
				}
				SaveExtensionTable(list);
			}

			// SELECT * with the guid primary key lets the command builder generate INSERT, UPDATE
			// and DELETE statements for contentTable.
			contentAdapter = new SQLiteDataAdapter(SELECT_ALL_CONTENT, connection);
			contentBuilder = new SQLiteCommandBuilder(contentAdapter);
			// With OverwriteChanges, the generated UPDATE and DELETE match on the key only, so a
			// row changed elsewhere is overwritten instead of raising a concurrency error.
			contentBuilder.ConflictOption = ConflictOption.OverwriteChanges;
		}

		private bool TableExists(string name)
		{
			using (var command = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name", connection)) {
				command.Parameters.AddWithValue("@name", name);
				return Convert.ToInt64(command.ExecuteScalar()) > 0;
			}
		}

		private void Execute(string sql)
		{
			using (var command = new SQLiteCommand(sql, connection)) {
				command.ExecuteNonQuery();
			}
		}

		public void LoadContentTable()
		{
			ReloadContentTable(null, true);
		}

		/// <summary>
		/// 同じ DataTable を sql (null はすべて) で読み直す。両方のリストが DefaultView に結び付いているため
		/// </summary>
		public void ReloadContentTable(string sql, bool force)
		{
			// The same query is not run twice unless force is set. LoadContentTable always forces.
			if (!force && sql == contentSql) {
				return;
			}
			contentTable.Clear();
			using (var adapter = new SQLiteDataAdapter(sql ?? SELECT_ALL_CONTENT, connection)) {
				// AddWithKey brings in the guid primary key, which DeleteContentRow needs for
				// Rows.Find.
				adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
				adapter.Fill(contentTable);
			}
			contentSql = sql;
		}

		/// <summary>
		/// 同じファイル (ボリューム、フォルダ、ファイル名) の登録済みの guid。なければ null
		/// </summary>
		public string FindGuid(ContentItem item)
		{
			using (var command = new SQLiteCommand("SELECT guid FROM content WHERE volumeserial=@serial AND folder=@folder AND filename=@filename", connection)) {
				command.Parameters.AddWithValue("@serial", item.volumeserial);
				command.Parameters.AddWithValue("@folder", item.folder);
				command.Parameters.AddWithValue("@filename", item.filename);
				// ExecuteScalar returns null when no row matches, and the as cast passes that null
				// through.
				return command.ExecuteScalar() as string;
			}
		}

		public bool InsertContentRow(ContentItem item)
		{
			try {
				// The row is only added to contentTable; nothing reaches the database until
				// UpdateContentTable runs.
				var row = contentTable.NewRow();
				row["guid"] = item.guid.ToString();
				row["star"] = 0;
				row["category"] = item.category;
				row["title"] = item.title;
				row["subtitle"] = item.subtitle;
				row["comment"] = item.comment;
				row["rating"] = item.rating;
				// Dates are stored as DateTime.ToBinary longs, which Common.ToDateTime reads back.
				row["created"] = item.created.ToBinary();
				row["modified"] = item.modified.ToBinary();
				row["registered"] = item.registered.ToBinary();
				row["format"] = item.format;
				row["duration"] = item.duration;
				row["videosize"] = item.videoSize;
				row["filesize"] = item.fileSize;
				row["keywords"] = item.keywords;
				row["playcount"] = 0;
				row["lastplay"] = 0;
				row["filename"] = item.filename;
				row["folder"] = item.folder;
				row["volumeserial"] = item.volumeserial;
				row["mediatype"] = (int)item.mediaType;
				row["haspicture"] = item.hasPicture ? 1 : 0;
				row["videoframerate"] = 0;
				row["videobitrate"] = 0;
				row["audiochannels"] = item.audioChannels;
				row["audiosamplingrate"] = item.audioSamplingRate;
				row["audiobitrate"] = item.audioBitRate;
				contentTable.Rows.Add(row);
				return true;
			} catch (Exception ex) {
				// Any failure, such as a guid already in the table, is logged and returned as
				// false.
				logger.Error(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// contentTable の追加、変更、削除をデータベースに書き込む
		/// </summary>
		public bool UpdateContentTable()
		{
			try {
				// Writes every added, changed and deleted row. On an exception the error is only
				// logged and false is returned.
				contentAdapter.Update(contentTable);
				return true;
			} catch (Exception ex) {
				logger.Error(ex.Message);
				return false;
			}
		}

		public bool DeleteContentRow(string guid)
		{
			// Only rows currently loaded into contentTable can be found, so a row outside the last
			// filter returns false.
			var row = contentTable.Rows.Find(guid);
			if (row == null) {
				return false;
			}
			// Delete only marks the row; UpdateContentTable must run afterwards to remove it from
			// the database.
			row.Delete();
			return true;
		}

		public void UpdatePlayRecord(DataRow row)
		{
			row["playcount"] = Convert.ToInt64(row["playcount"]) + 1;
			// 他の日時と同じく、ローカル時刻を Utc として保存する
			row["lastplay"] = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc).ToBinary();
			// Saved at once, so the count survives even if nothing else is saved; the result of
			// the update is ignored.
			UpdateContentTable();
		}

		public List<string> GetCategories()
		{
			return GetDistinctValues("SELECT DISTINCT category FROM content");
		}

		public List<string> GetKeywords()
		{
			return GetDistinctValues("SELECT DISTINCT keywords FROM content");
		}

		/// <summary>
		/// 列の値を "\n" で分けて、空でないものを重複なしで並べる
		/// </summary>
		private List<string> GetDistinctValues(string sql)
		{
			// Sorted with the current culture's rules, so the lists appear in the user's
			// alphabetical order.
			var values = new SortedSet<string>(StringComparer.CurrentCulture);
			using (var command = new SQLiteCommand(sql, connection))
			using (var reader = command.ExecuteReader()) {
				while (reader.Read()) {
					// Keywords are stored as "\nfoo\nbar\n", which splits into "", "foo", "bar"
					// and ""; the empty pieces are dropped. A DBNull cell gives one empty string,
					// which is also dropped.
					foreach (var value in reader[0].ToString().Split('\n')) {
						if (value.Length > 0) {
							values.Add(value);
						}
					}
				}
			}
			return new List<string>(values);
		}

		/// <summary>
		/// 接続中のボリュームにあるはずなのに、見つからないファイル
		/// </summary>
		public List<DeleteItem> FindMissingContent(Volumes volumes)
		{
			var list = new List<DeleteItem>();
			// ネットワークコンピュータは共有 (\\computer\share) ごとに接続できるかを調べる
			var shares = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			using (var command = new SQLiteCommand("SELECT guid, volumeserial, folder, filename FROM content", connection))
			using (var reader = command.ExecuteReader()) {
				while (reader.Read()) {
					var item = new DeleteItem();
					item.guid = reader.GetString(0);
					// An empty drive means the volume did not map to a drive; such rows are never
					// listed.
					item.drive = volumes.SerialToDriveLetter(reader.GetString(1));
					item.folder = reader.GetString(2);
					item.filename = reader.GetString(3);
					if (item.drive.StartsWith(@"\\")) {
						// Example: drive "\\pc" and folder "\share\movies" give the share
						// "\\pc\share".
						var share = item.drive + "\\" + item.folder.TrimStart('\\').Split('\\')[0];
						if (!shares.ContainsKey(share)) {
							// Each share is checked once and cached. Files on an unreachable share
							// are skipped instead of being reported as missing.
							shares[share] = Directory.Exists(share);
						}
						if (!shares[share]) {
							continue;
						}
					}
					// The path is drive, folder, a backslash and the file name. Example: "E:",
					// "\Videos" and "a.mp4" give "E:\Videos\a.mp4".
					if (item.drive.Length > 0 && !File.Exists(String.Format("{0}{1}\\{2}", item.drive, item.folder, item.filename))) {
						list.Add(item);
					}
				}
			}
			return list;
		}

		public void DeleteContent(List<DeleteItem> list)
		{
			// All deletes run in one transaction, with one command whose parameter value changes
			// for each guid. contentTable is not touched and still holds these rows until it is
			// reloaded.
			using (var transaction = connection.BeginTransaction())
			using (var command = new SQLiteCommand("DELETE FROM content WHERE guid=@guid", connection, transaction)) {
				var parameter = command.Parameters.Add("@guid", DbType.String);
				foreach (var item in list) {
					parameter.Value = item.guid;
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

		public List<VolumeItem> LoadVolumeTable()
		{
			var list = new List<VolumeItem>();
			using (var command = new SQLiteCommand("SELECT volumeserial, volumelabel, drivetype FROM volume", connection))
			using (var reader = command.ExecuteReader()) {
				while (reader.Read()) {
					var volume = new VolumeItem();
					// drivetype is stored as the DriveType number. For network rows, the
					// volumeserial column holds the computer name.
					volume.driveType = (DriveType)reader.GetInt64(2);
					volume.volumeLabel = reader.GetString(1);
					if (volume.driveType == DriveType.Network) {
						// ネットワークはコンピュータ名で登録している
						volume.mountPoint = reader.GetString(0);
					} else {
						volume.volumeSerial = reader.GetString(0);
					}
					list.Add(volume);
				}
			}
			return list;
		}

		/// <summary>
		/// ボリュームを登録する。ネットワークはシリアルの代わりにコンピュータ名で。登録済みなら何もしない
		/// </summary>
		public void InsertVolumeRow(VolumeItem volume)
		{
			// INSERT OR IGNORE keeps the first row for a serial, so a later label for the same
			// volume is not saved.
			using (var command = new SQLiteCommand("INSERT OR IGNORE INTO volume (volumeserial, volumelabel, drivetype) VALUES (@serial, @label, @type)", connection)) {
				command.Parameters.AddWithValue("@serial", volume.driveType == DriveType.Network ? volume.mountPoint : volume.volumeSerial);
				command.Parameters.AddWithValue("@label", volume.volumeLabel ?? "");
				command.Parameters.AddWithValue("@type", (int)volume.driveType);
				command.ExecuteNonQuery();
			}
		}

		public List<ExtensionItem> LoadExtensionTable()
		{
			var list = new List<ExtensionItem>();
			// Sorted by extension, so the settings grid shows them in order.
			using (var command = new SQLiteCommand("SELECT ext, playertype, playerargs FROM extension ORDER BY ext", connection))
			using (var reader = command.ExecuteReader()) {
				while (reader.Read()) {
					var item = new ExtensionItem();
					item.ext = reader.GetString(0);
					item.playerType = (PlayerType)reader.GetInt64(1);
					item.playerArgs = reader.GetString(2);
					list.Add(item);
				}
			}
			return list;
		}

		/// <summary>
		/// extension テーブルを list で置き換える
		/// </summary>
		public void SaveExtensionTable(List<ExtensionItem> list)
		{
			// Delete and insert share one transaction. An exception before Commit rolls both back
			// when the transaction is disposed, leaving the old table.
			using (var transaction = connection.BeginTransaction()) {
				using (var command = new SQLiteCommand("DELETE FROM extension", connection, transaction)) {
					command.ExecuteNonQuery();
				}
				// OR REPLACE lets a later duplicate extension in the list replace the earlier one
				// instead of failing.
				using (var command = new SQLiteCommand("INSERT OR REPLACE INTO extension (ext, playertype, playerargs) VALUES (@ext, @type, @args)", connection, transaction)) {
					foreach (var item in list) {
						command.Parameters.Clear();
						command.Parameters.AddWithValue("@ext", item.ext);
						command.Parameters.AddWithValue("@type", (int)item.playerType);
						command.Parameters.AddWithValue("@args", item.playerArgs ?? "");
						command.ExecuteNonQuery();
					}
				}
				transaction.Commit();
			}
		}

		public void Unload()
		{
			// コマンドが残るとデータベースファイルが開いたままになる
			contentBuilder.Dispose();
			// contentAdapter exists only after CreateTables, so Unload needs CreateTables to have
			// run.
			contentAdapter.Dispose();
			connection.Close();
			connection.Dispose();
		}
	}
}
