/*
 * Loads the first embedded cover picture of a media file into a WPF Image, using TagLib.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace JetFiler
{
	public static partial class Metadata
	{
		/// <summary>
		/// ファイルに埋め込まれた画像を image に表示する。なければ false
		/// </summary>
		public static bool SetPictureStream(string path, ref Image image)
		{
			try {
				using (var file = TagLib.File.Create(path)) {
					// Only Pictures[0] is ever shown; with no pictures, image is left unchanged.
					if (file.Tag.Pictures.Length == 0) {
						return false;
					}
					var bitmap = new BitmapImage();
					bitmap.BeginInit();
					// OnLoad decodes all of the data in EndInit, so the bitmap does not depend on
					// the tag file after the using block closes it.
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					bitmap.StreamSource = new MemoryStream(file.Tag.Pictures[0].Data.Data);
					bitmap.EndInit();
					// Freezing makes the bitmap read-only, so it can be used from any thread.
					bitmap.Freeze();
					image.Source = bitmap;
					return true;
				}
			} catch (Exception ex) {
				// Any read or decode failure is logged and reported as false; nothing is thrown to
				// the caller.
				logger.Warn(path + ": " + ex.Message);
				return false;
			}
		}
	}
}
