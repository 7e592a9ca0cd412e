/*
 * Checks the conversions between values stored in the database and the text the program shows, and
 * the format of the password hash.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace JetFiler.Tests
{
	public class CommonTests
	{
		[Fact]
		public void StoredRatingsTurnBackIntoStars()
		{
			// UpdateMetadata stores 0, 1, 25, 50, 75 and 99 for 0 to 5 stars.
			var stored = new object[] { 0L, 1L, 25L, 50L, 75L, 99L };
			// stored[n] holds the value for n stars, so the index is also the expected result.
			for (var stars = 0; stars <= 5; stars++) {
				Assert.Equal(stars, Common.ToRating(stored[stars]));
			}
			Assert.Equal(0, Common.ToRating(DBNull.Value));
		}

		[Fact]
		public void KeywordsAreEnclosedInNewlines()
		{
			// The list starts with a newline and each keyword is followed by one, so a LIKE
			// '%\nword\n%' filter matches whole keywords only.
			Assert.Equal("\na\nb\n", Common.StringListToString(new List<string> { "a", "b" }));
			Assert.Equal("", Common.StringListToString(new List<string>()));
		}

		[Fact]
		public void ValuesOfTheContentTableAreShownReadably()
		{
			// 3661000 ms is 3600 + 60 + 1 seconds, which gives 1:01:01. A zero duration or date
			// gives empty text.
			Assert.Equal("1:01:01", Common.ToDuration(3661000L));
			Assert.Equal("", Common.ToDuration(0L));
			// The width sits above bit 16 and the height below it.
			Assert.Equal("640x360", Common.VideoSizeToString((long)((640 << 16) + 360)));
			Assert.Equal("2024/05/10 12:00:00", Common.ToDateTime(new DateTime(2024, 5, 10, 12, 0, 0, DateTimeKind.Utc).ToBinary()));
			Assert.Equal("", Common.ToDateTime(0L));
			Assert.Equal("ステレオ, 44,100 Hz, 128 kbps", Common.StringArrayToCommaString(new[] {
				Common.ChannelsToString(2L), Common.SamplingRateToString(44100L), Common.BitRateToString(128L) }));
			Assert.Equal("", Common.StringArrayToCommaString(new[] {
				Common.VideoSizeToString(0L), Common.FrameRateToString(0.0), Common.BitRateToString(0L) }));
		}

		[Fact]
		public void PasswordHashIsHexMD5()
		{
			Assert.Equal("5f933566e6a228758725650790720349", Common.MD5Hash("password"));
		}
	}
}
