/*
 * Reads and writes file metadata through TagLib for the catalog. GetMetadata copies the media
 * kind, size, tags, duration and audio details into a ContentItem. SetMetadata writes back only
 * the title, subtitle, comment and genre. Both methods log errors instead of throwing. The logger
 * here is shared with the other part of this partial class.
 */
using log4net;
using System;

namespace JetFiler
{
	/// <summary>
	/// TagLibSharp でファイルのメタデータを読み書きする
	/// </summary>
	public static partial class Metadata
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(Metadata));

		/// <summary>
		/// 読めたものを item に入れる。読めないファイルなら item はそのまま
		/// </summary>
		public static void GetMetadata(string path, ref ContentItem item)
		{
			try {
				using (var file = TagLib.File.Create(path)) {
					var properties = file.Properties;
					var tag = file.Tag;
					// Video is tested first, so a file that has both video and audio tracks is
					// recorded as video.
					if ((properties.MediaTypes & TagLib.MediaTypes.Video) != 0) {
						item.mediaType = MediaType.MEDIA_VIDEO;
						// Packs the size as width << 16 plus height, the form that
						// Common.VideoSizeToString unpacks. Example: 640x360 is stored as
						// 41943400.
						item.videoSize = (properties.VideoWidth << 16) + properties.VideoHeight;
					} else if ((properties.MediaTypes & TagLib.MediaTypes.Audio) != 0) {
						item.mediaType = MediaType.MEDIA_AUDIO;
					} else if ((properties.MediaTypes & TagLib.MediaTypes.Photo) != 0) {
						item.mediaType = MediaType.MEDIA_IMAGE;
						item.videoSize = (properties.PhotoWidth << 16) + properties.PhotoHeight;
					}
					item.title = tag.Title ?? "";
					item.subtitle = tag.Subtitle ?? "";
					item.comment = tag.Comment ?? "";
					item.category = tag.FirstGenre ?? "";
					// Duration is stored in whole milliseconds; the cast drops any fraction.
					item.duration = (int)properties.Duration.TotalMilliseconds;
					item.audioChannels = properties.AudioChannels;
					item.audioSamplingRate = properties.AudioSampleRate;
					item.audioBitRate = properties.AudioBitrate;
					item.hasPicture = tag.Pictures.Length > 0;
				}
			} catch (Exception ex) {
				// A file TagLib cannot open is logged at Info level only, so scanning goes on with
				// the next file.
				logger.Info(path + ": " + ex.Message);
			}
		}

		/// <summary>
		/// タイトル、サブタイトル、コメント、ジャンルをファイルに書き戻す
		/// </summary>
		public static void SetMetadata(string path, ContentItem item)
		{
			try {
				using (var file = TagLib.File.Create(path)) {
					file.Tag.Title = item.title;
					file.Tag.Subtitle = item.subtitle;
					file.Tag.Comment = item.comment;
					// An empty category writes an empty genre list, which clears any genre already
					// in the file.
					file.Tag.Genres = item.category.Length > 0 ? new string[] { item.category } : new string[0];
					file.Save();
				}
			} catch (Exception ex) {
				// Write failures are only logged, so the caller is not told whether the file
				// changed.
				logger.Warn(path + ": " + ex.Message);
			}
		}
	}
}
