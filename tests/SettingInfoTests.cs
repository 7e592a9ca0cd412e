/*
 * Checks that the first SettingInfo created in the test's data folder reports a first run and
 * stamps the current time into hash, and that a later SettingInfo reads back whatever the first
 * one saved.
 */
using System;
using System.IO;
using Xunit;

namespace JetFiler.Tests
{
	public class SettingInfoTests : DataFolder
	{
		[Fact]
		public void FirstStartBeginsTheTrialAndLaterStartsKeepIt()
		{
			var before = DateTime.Now;
			var first = new SettingInfo();
			Assert.True(first.firstRun);
			// hash holds the first-start time in DateTime.ToBinary form, so decoding it must land
			// between the two clock readings.
			Assert.InRange(DateTime.FromBinary(first.xmlRoot.hash), before, DateTime.Now);
			Assert.Equal("", first.xmlRoot.id);
			Assert.Equal("", first.xmlRoot.password);
			Assert.True(first.xmlRoot.tutorial);

			first.xmlRoot.password = Common.MD5Hash("secret");
			first.xmlRoot.tutorial = false;
			first.xmlRoot.ColumnInfo.Add(new ContentColumnInfo { Name = "タイトル", Width = 120 });
			first.Save();

			var second = new SettingInfo();
			Assert.False(second.firstRun);
			// The stamp is read back, not renewed, on every later start.
			Assert.Equal(first.xmlRoot.hash, second.xmlRoot.hash);
			Assert.Equal(Common.MD5Hash("secret"), second.xmlRoot.password);
			Assert.False(second.xmlRoot.tutorial);
			Assert.Equal(120, Assert.Single(second.xmlRoot.ColumnInfo).Width);
		}

		[Fact]
		public void ThumbnailIsOneFileAGuidInTheDataFolder()
		{
			var setting = new SettingInfo();
			var path = setting.GetThumbnailPath("5a7c");
			Assert.StartsWith(folder, path);
			Assert.Contains("5a7c", Path.GetFileName(path));
			// Asking for a path also creates its folder.
			Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
		}
	}
}
