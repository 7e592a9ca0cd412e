/*
 * Tests the database layer in a fresh temporary folder per test. Rows are inserted and committed
 * through Register, and a second MyDataSet opened on the same folder shows what reached the file.
 * Other tests cover reloading the shared content table for the quick list, the filter strings the
 * main window puts on its DataView, play records, categories, keywords and the extension table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace JetFiler.Tests
{
	public class MyDataSetTests : DataFolder
	{
		private static DataRow Register(MyDataSet myDataSet, ContentItem item)
		{
			// InsertContentRow only stages the row and UpdateContentTable commits it. The row is
			// then found by its guid string, the table's key.
			Assert.True(myDataSet.InsertContentRow(item));
			Assert.True(myDataSet.UpdateContentTable());
			return myDataSet.contentTable.Rows.Find(item.guid.ToString());
		}

		[Fact]
		public void RegisteredFileIsFoundAfterTheDatabaseIsOpenedAgain()
		{
			var item = Item("1A2B3C4D", @"\videos", "a.mp4");
			item.hasPicture = true;
			Register(Open(), item);

			var reopened = Open();
			// FindGuid matches on serial, folder and file name together. A new ContentItem with a
			// different guid still finds the stored row, and another name or serial gives null.
			Assert.Equal(item.guid.ToString(), reopened.FindGuid(Item("1A2B3C4D", @"\videos", "a.mp4")));
			Assert.Null(reopened.FindGuid(Item("1A2B3C4D", @"\videos", "b.mp4")));
			Assert.Null(reopened.FindGuid(Item("99999999", @"\videos", "a.mp4")));

			// The columns as MainWindow reads them: guid first, integers as Int64, dates as ToBinary.
			var row = reopened.contentTable.Rows.Find(item.guid.ToString());
			Assert.Equal(item.guid.ToString(), row.ItemArray[0]);
			// Booleans come back as the Int64 value 1, and dates as ToBinary values that restore
			// the same time.
			Assert.True(row["haspicture"].Equals(1L));
			Assert.Equal(item.created, DateTime.FromBinary((long)row["created"]));
		}

		[Fact]
		public void SameGuidTwiceIsRefused()
		{
			var myDataSet = Open();
			var item = Item("1A2B3C4D", @"\videos", "a.mp4");
			Assert.True(myDataSet.InsertContentRow(item));
			// A second insert with the same guid returns false instead of throwing.
			Assert.False(myDataSet.InsertContentRow(item));
		}

		[Fact]
		public void EditAndDeleteReachTheDatabase()
		{
			var myDataSet = Open();
			var edited = Register(myDataSet, Item("1A2B3C4D", @"\videos", "a.mp4"));
			var deleted = Item("1A2B3C4D", @"\videos", "b.mp4");
			Register(myDataSet, deleted);

			edited["title"] = "新しいタイトル";
			edited["rating"] = 75;
			// Cell edits and deletes wait for UpdateContentTable, and deleting an unknown guid
			// returns false.
			Assert.True(myDataSet.DeleteContentRow(deleted.guid.ToString()));
			Assert.False(myDataSet.DeleteContentRow(Guid.NewGuid().ToString()));
			Assert.True(myDataSet.UpdateContentTable());

			var reopened = Open();
			Assert.Equal(1, reopened.contentTable.Rows.Count);
			Assert.Equal("新しいタイトル", reopened.contentTable.Rows[0]["title"]);
			Assert.Equal(75L, reopened.contentTable.Rows[0]["rating"]);
			Assert.Null(reopened.FindGuid(deleted));
		}

		/// <summary>
		/// ログを保存: after Unload nothing holds JetFiler.db, so the zip can read it.
		/// </summary>
		[Fact]
		public void UnloadReleasesTheDatabaseFile()
		{
			var myDataSet = new MyDataSet();
			myDataSet.CreateTables();
			myDataSet.LoadContentTable();
			Register(myDataSet, Item("1A2B3C4D", @"\videos", "a.mp4"));
			Register(myDataSet, Item("1A2B3C4D", @"\videos", "b.mp4"));
			myDataSet.Unload();

			var database = Path.Combine(folder, "JetFiler.db");
			// Collecting and running finalizers first releases any handle that only a finalizer
			// would close.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			// On Linux, /proc/self/fd lists this process's open descriptors, each a link to the
			// file it holds.
			Assert.DoesNotContain(new DirectoryInfo("/proc/self/fd").GetFileSystemInfos(), fd => fd.LinkTarget == database);
		}

		/// <summary>
		/// 最後の再生日時 is kept as local time, as the other dates are, so it shows and filters by the local day.
		/// </summary>
		[Fact]
		public void PlayRecordCountsEachPlay()
		{
			var zone = Environment.GetEnvironmentVariable("TZ");
			// A zone away from UTC makes local and UTC times differ, so a UTC lastplay would fall
			// outside the range checked below. ClearCachedData makes TimeZoneInfo read TZ again,
			// and the finally restores it.
			Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
			TimeZoneInfo.ClearCachedData();
			try {
				var myDataSet = Open();
				var row = Register(myDataSet, Item("1A2B3C4D", @"\videos", "a.mp4"));
				var before = DateTime.Now;
				myDataSet.UpdatePlayRecord(row);
				myDataSet.UpdatePlayRecord(row);

				var saved = Open().contentTable.Rows[0];
				Assert.Equal(2L, saved["playcount"]);
				Assert.InRange(DateTime.FromBinary((long)saved["lastplay"]), before, DateTime.Now);
			} finally {
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		[Fact]
		public void QuickListShowsTopRowsInTheSameTable()
		{
			var myDataSet = Open();
			var first = Item("1A2B3C4D", @"\videos", "0.mp4");
			Register(myDataSet, first);
			for (var i = 1; i < 4; i++) {
				// File i is played i times, so play counts run 0, 1, 2, 3 and the top two are
				// 3.mp4 and 2.mp4.
				var row = Register(myDataSet, Item("1A2B3C4D", @"\videos", i + ".mp4"));
				for (var j = 0; j < i; j++) {
					myDataSet.UpdatePlayRecord(row);
				}
			}
			var table = myDataSet.contentTable;
			var view = table.DefaultView;

			// MainWindow.QuickListBox_SelectionChanged, index 0, topCount 2
			var sql = String.Format("SELECT * FROM content ORDER BY playcount DESC LIMIT {0}", 2);
			myDataSet.ReloadContentTable(sql, false);
			// The table object stays the same, so a view taken before the reload shows the new
			// rows.
			Assert.Same(table, myDataSet.contentTable);
			Assert.Equal(new[] { "3.mp4", "2.mp4" }, new[] { view[0]["filename"], view[1]["filename"] });

			// The same SELECT is left as it is unless forced.
			var other = Open();
			// Another MyDataSet adds a file with 10 plays, so only a reread from the database can
			// show it.
			var played = Register(other, Item("1A2B3C4D", @"\videos", "9.mp4"));
			for (var i = 0; i < 10; i++) {
				other.UpdatePlayRecord(played);
			}
			// With the same SELECT and no force, the table is not reread and 3.mp4 stays on top.
			// Forcing reads 9.mp4 in first.
			myDataSet.ReloadContentTable(sql, false);
			Assert.Equal("3.mp4", view[0]["filename"]);
			myDataSet.ReloadContentTable(sql, true);
			Assert.Equal("9.mp4", view[0]["filename"]);

			// Leaving the quick list reads all rows again, still into the same table.
			myDataSet.ReloadContentTable(null, false);
			// null reads every row: 0.mp4 to 3.mp4 plus 9.mp4, five in all.
			Assert.Equal(5, view.Count);
			Assert.NotNull(myDataSet.contentTable.Rows.Find(first.guid.ToString()));
		}

		[Fact]
		public void CategoriesAndKeywordsAreDistinctAndSorted()
		{
			var myDataSet = Open();
			var keywords = new[] { "夏,海", "", "海,旅行" };
			var categories = new[] { "音楽", "", "アニメ" };
			for (var i = 0; i < 3; i++) {
				var item = Item("1A2B3C4D", @"\v", i + ".mp4");
				item.category = categories[i];
				var list = new List<string>(keywords[i].Split(',', StringSplitOptions.RemoveEmptyEntries));
				list.Sort();
				item.keywords = Common.StringListToString(list);
				Register(myDataSet, item);
			}
			var more = Item("1A2B3C4D", @"\v", "3.mp4");
			more.category = "音楽";
			Register(myDataSet, more);

			// Empty categories are left out, and 音楽 appears once. 海 is in two files but listed
			// once, in current-culture order.
			Assert.Equal(new[] { "アニメ", "音楽" }, myDataSet.GetCategories());
			var expected = new List<string> { "夏", "海", "旅行" };
			expected.Sort(StringComparer.CurrentCulture);
			Assert.Equal(expected, myDataSet.GetKeywords());
		}

		/// <summary>
		/// The filter strings that MainWindow writes into the view, with the values it stores.
		/// </summary>
		[Fact]
		public void FiltersOfMainWindowPickTheRightRows()
		{
			var myDataSet = Open();
			var specs = new[] {
				new { name = "a", rating = 99, category = "音楽", keywords = new List<string> { "ライブ", "夏" }, day = 1 },
				new { name = "b", rating = 0, category = "アニメ", keywords = new List<string> { "夏休み" }, day = 2 },
				new { name = "c", rating = 50, category = "音楽", keywords = new List<string>(), day = 3 },
			};
			foreach (var spec in specs) {
				var item = Item("1A2B3C4D", @"\v", spec.name + ".mp4");
				item.rating = spec.rating;
				item.category = spec.category;
				item.title = spec.name == "c" ? "100% 夏" : spec.name;
				item.keywords = Common.StringListToString(spec.keywords);
				// Each file is created late in the evening of its own day, so a day filter must
				// not spill into the next day.
				item.created = DateTime.SpecifyKind(new DateTime(2024, 5, spec.day, 23, 30, 0), DateTimeKind.Utc);
				Register(myDataSet, item);
			}
			var view = myDataSet.contentTable.DefaultView;
			Func<string, string> names = filter => {
				view.RowFilter = filter;
				view.Sort = "filename";
				var result = "";
				foreach (DataRowView row in view) {
					result += row["filename"].ToString().Substring(0, 1);
				}
				return result;
			};

			Assert.Equal("ab", names("(rating=99 OR rating=0)"));
			Assert.Equal("ac", names(String.Format("category='{0}'", "音楽")));
			// The newline delimiters keep 夏 from matching b's keyword 夏休み.
			Assert.Equal("a", names(String.Format("keywords LIKE '%\n{0}\n%'", "夏")));
			// In a DataView LIKE, [%] matches a literal percent sign, so only c's title 100% 夏
			// matches.
			Assert.Equal("c", names(String.Format(
				"((title LIKE '%{0}%') OR (subtitle LIKE '%{0}%') OR (comment LIKE '%{0}%') OR (keywords LIKE '%\n{0}\n%'))", "[%]")));
			// StartDT = 2 May and EndDT = 2 May pick the whole of that day only.
			var day = new DateTime(2024, 5, 2);
			// The bounds for the day and for the day after form a half-open range that picks only
			// b.
			Assert.Equal("b", names(String.Format("{0} >= {1} AND {0} < {2}", "created",
				Common.DateTimeToBinary(day, 0), Common.DateTimeToBinary(day, 1))));
			Assert.Equal(0, Common.DateTimeToBinary(null, 1));
		}

		[Fact]
		public void NewDatabaseOffersExtensionsAndKeepsTheUsersTable()
		{
			// SettingInfo creates Thumbnails and looks for Setting.xml in the temporary folder, so
			// it starts as a first run.
			var setting = new SettingInfo();
			setting.LoadExtensionTable(Open());
			Assert.Contains(setting.extensions, e => e.ext == "mp4");
			Assert.Contains(setting.extensions, e => e.ext == "mp3");
			Assert.Contains(setting.extensions, e => e.ext == "jpg");

			var edited = new ExtensionItem { ext = "mkv", playerType = PlayerType.PLAYER_OTHER, playerArgs = "player.exe \"%1\"" };
			// SaveExtensionTable replaces the whole table, so afterwards mkv is found and mp4 is
			// not.
			Open().SaveExtensionTable(new List<ExtensionItem> { edited });
			setting.LoadExtensionTable(Open());

			PlayerType playerType;
			string playerArgs;
			Assert.True(setting.FindExtensionInfo("mkv", out playerType, out playerArgs));
			Assert.Equal(PlayerType.PLAYER_OTHER, playerType);
			Assert.Equal("player.exe \"%1\"", playerArgs);
			Assert.False(setting.FindExtensionInfo("mp4", out playerType, out playerArgs));
		}
	}
}
