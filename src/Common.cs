/*
 * Helpers that turn raw content-table cell values into numbers and display text. Each converter
 * first maps null or DBNull to zero, and then shows a zero as an empty string rather than "0". The
 * file also holds the MD5 hex hash used for passwords and license keys, date-to-binary conversion
 * for queries, and the pack URIs for drive icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JetFiler
{
	/// <summary>
	/// content テーブルの値を表示用の文字列に変換する
	/// </summary>
	public static class Common
	{
		/// <summary>
		/// Null and DBNull both become 0, so empty database cells count as zero.
		/// </summary>
		public static int ToInt32(object value)
		{
			if (value == null || value == DBNull.Value) {
				return 0;
			}
			return Convert.ToInt32(value);
		}

		private static long ToInt64(object value)
		{
			if (value == null || value == DBNull.Value) {
				return 0;
			}
			return Convert.ToInt64(value);
		}

		/// <summary>
		/// rating (0, 1, 25, 50, 75, 99) を星の数 (0～5) にする
		/// </summary>
		public static int ToRating(object value)
		{
			// Example: 50 falls in 50..74 and gives 3 stars; 99 and above give 5; any positive
			// value below 25 gives 1.
			var rating = ToInt32(value);
			if (rating <= 0) {
				return 0;
			} else if (rating < 25) {
				return 1;
			} else if (rating < 50) {
				return 2;
			} else if (rating < 75) {
				return 3;
			} else if (rating < 99) {
				return 4;
			}
			return 5;
		}

		/// <summary>
		/// ミリ秒を "h:mm:ss" にする
		/// </summary>
		public static string ToDuration(object value)
		{
			var duration = ToInt64(value);
			if (duration <= 0) {
				return "";
			}
			var span = TimeSpan.FromMilliseconds(duration);
			// Hours come from TotalHours, so they can pass 24. Example: 90061000 ms gives
			// 25:01:01.
			return String.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
		}

		/// <summary>
		/// (width << 16) + height を "640x360" にする
		/// </summary>
		public static string VideoSizeToString(object value)
		{
			var size = ToInt32(value);
			if (size == 0) {
				return "";
			}
			// The upper 16 bits hold the width and the lower 16 bits hold the height. Example:
			// 41943400 is 640 << 16 plus 360, which gives "640x360".
			return String.Format("{0}x{1}", size >> 16, size & 0xffff);
		}

		public static string FrameRateToString(object value)
		{
			if (value == null || value == DBNull.Value || Convert.ToDouble(value) == 0) {
				return "";
			}
			// Example: 29.97 shows as "29.97 fps" and 30 shows as "30 fps".
			return String.Format("{0:0.##} fps", Convert.ToDouble(value));
		}

		public static string BitRateToString(object value)
		{
			var bitRate = ToInt32(value);
			if (bitRate == 0) {
				return "";
			}
			return String.Format("{0} kbps", bitRate);
		}

		public static string ChannelsToString(object value)
		{
			switch (ToInt32(value)) {
				case 0:
					return "";
				case 1:
					return "モノラル";
				case 2:
					return "ステレオ";
				default:
					// Counts other than 1 and 2 show as a number. Example: 6 gives "6ch".
					return String.Format("{0}ch", ToInt32(value));
			}
		}

		public static string SamplingRateToString(object value)
		{
			var rate = ToInt32(value);
			if (rate == 0) {
				return "";
			}
			// The thousands separator comes from the current culture. Example: 44100 gives "44,100
			// Hz".
			return String.Format("{0:#,0} Hz", rate);
		}

		/// <summary>
		/// 空でない要素をカンマでつなぐ
		/// </summary>
		public static string StringArrayToCommaString(string[] array)
		{
			var list = new List<string>();
			foreach (var text in array) {
				if (!String.IsNullOrEmpty(text)) {
					list.Add(text);
				}
			}
			return String.Join(", ", list);
		}

		/// <summary>
		/// DateTime.ToBinary() の値を表示する。0 は未設定
		/// </summary>
		public static string ToDateTime(object value)
		{
			var binary = ToInt64(value);
			if (binary == 0) {
				return "";
			}
			// FromBinary restores the stored Kind. The value is formatted as stored, with no time
			// zone conversion.
			return DateTime.FromBinary(binary).ToString("yyyy/MM/dd HH:mm:ss");
		}

		/// <summary>
		/// キーワードを "\n" でつなぎ、前後にも "\n" を付ける (keywords LIKE '%\n…\n%' で探せるように)
		/// </summary>
		public static string StringListToString(List<string> list)
		{
			if (list.Count == 0) {
				return "";
			}
			return "\n" + String.Join("\n", list) + "\n";
		}

		/// <summary>
		/// 日付に days 日足して、登録値と同じく Utc として ToBinary() する。日付がなければ 0
		/// </summary>
		public static long DateTimeToBinary(DateTime? date, int days)
		{
			if (date == null) {
				return 0;
			}
			// Only the date part is kept. For example, days = 1 gives midnight of the following
			// day, tagged Utc in the same way as the stored values.
			return DateTime.SpecifyKind(date.Value.Date.AddDays(days), DateTimeKind.Utc).ToBinary();
		}

		/// <summary>
		/// Returns 32 lowercase hex characters of the MD5 digest of the text's UTF-8 bytes.
		/// </summary>
		public static string MD5Hash(string text)
		{
			using (var md5 = MD5.Create()) {
				var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
				var builder = new StringBuilder();
				foreach (var b in hash) {
					builder.Append(b.ToString("x2"));
				}
				return builder.ToString();
			}
		}

		/// <summary>
		/// ドライブの種類のアイコンを、window のアセンブリのリソースの pack URI で返す
		/// </summary>
		public static string FindImageSource(object window, DriveType driveType)
		{
			string name;
			switch (driveType) {
				case DriveType.Fixed:
					name = "drive_fixed";
					break;
				case DriveType.Removable:
					name = "drive_removable";
					break;
				case DriveType.CDRom:
					name = "drive_cdrom";
					break;
				case DriveType.Network:
					name = "drive_network";
					break;
				default:
					name = "drive";
					break;
			}
			// The assembly name comes from the window's own type, so the URI points at the images
			// of the assembly that defines that window.
			return String.Format("pack://application:,,,/{0};component/Images/{1}.png", window.GetType().Assembly.GetName().Name, name);
		}
	}
}
