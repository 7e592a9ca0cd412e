using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JetFiler.Tests
{
	/// <summary>
	/// Points the application data folder at a new temporary folder for one test, and removes it afterwards.
	/// </summary>
	public abstract class DataFolder : IDisposable
	{
		protected readonly string folder;
		private readonly List<MyDataSet> opened = new List<MyDataSet>();

		protected DataFolder()
		{
			folder = Path.Combine(Path.GetTempPath(), "JetFilerTests", Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			MyDataSet.appDataFolder = folder;
		}

		/// <summary>
		/// A database as LoadTables opens it: created, then the content table read.
		/// </summary>
		protected MyDataSet Open()
		{
			var myDataSet = new MyDataSet();
			myDataSet.CreateTables();
			myDataSet.LoadContentTable();
			opened.Add(myDataSet);
			return myDataSet;
		}

		protected static ContentItem Item(string serial, string folder, string filename)
		{
			var item = new ContentItem();
			item.guid = Guid.NewGuid();
			item.volumeserial = serial;
			item.folder = folder;
			item.filename = filename;
			item.format = Path.GetExtension(filename).TrimStart('.');
			item.mediaType = MediaType.MEDIA_VIDEO;
			item.created = DateTime.SpecifyKind(new DateTime(2024, 5, 10, 12, 0, 0), DateTimeKind.Utc);
			item.modified = item.created;
			item.registered = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc);
			return item;
		}

		public void Dispose()
		{
			foreach (var myDataSet in opened) {
				myDataSet.Unload();
			}
			Directory.Delete(folder, true);
		}
	}
}
