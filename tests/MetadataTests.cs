/*
 * Writes small files into the test's temporary data folder. Checks that Metadata reads their media
 * type and audio properties, writes tags back, and leaves unreadable files alone.
 */
using System.IO;
using System.Text;
using Xunit;

namespace JetFiler.Tests
{
	public class MetadataTests : DataFolder
	{
		/// <summary>
		/// One second of silence: PCM, 8000 Hz, mono, 16 bits.
		/// </summary>
		private string WriteWave(string name)
		{
			var path = Path.Combine(folder, name);
			using (var writer = new BinaryWriter(File.Create(path))) {
				// One second of 16-bit mono samples at 8000 Hz is 16000 bytes.
				var dataSize = 8000 * 2;
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				// The RIFF size counts everything after this field: 4 bytes of WAVE, 24 of fmt
				// chunk and 8 of data chunk header, so 36 plus the samples.
				writer.Write(36 + dataSize);
				writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)1);
				writer.Write(8000);
				// The byte rate is the sample rate times the block align of 2 bytes for one 16-bit
				// channel.
				writer.Write(8000 * 2);
				writer.Write((short)2);
				writer.Write((short)16);
				writer.Write(Encoding.ASCII.GetBytes("data"));
				writer.Write(dataSize);
				writer.Write(new byte[dataSize]);
			}
			return path;
		}

		[Fact]
		public void AudioFileIsReadAndItsTitleWrittenBack()
		{
			var path = WriteWave("a.wav");
			var item = new ContentItem();
			Metadata.GetMetadata(path, ref item);
			Assert.Equal(MediaType.MEDIA_AUDIO, item.mediaType);
			// 16000 bytes at 16000 bytes per second give 1000 ms.
			Assert.Equal(1000, item.duration);
			Assert.Equal(1, item.audioChannels);
			Assert.Equal(8000, item.audioSamplingRate);
			Assert.False(item.hasPicture);

			item.title = "夏の海";
			item.category = "環境音";
			Metadata.SetMetadata(path, item);
			var read = new ContentItem();
			Metadata.GetMetadata(path, ref read);
			Assert.Equal("夏の海", read.title);
			Assert.Equal("環境音", read.category);
		}

		[Fact]
		public void UnreadableFileLeavesTheItemAsItWas()
		{
			var path = Path.Combine(folder, "notes.mp4");
			File.WriteAllText(path, "not a movie");
			var item = new ContentItem { title = "notes" };
			Metadata.GetMetadata(path, ref item);
			Assert.Equal(MediaType.MEDIA_UNDEFINED, item.mediaType);
			Assert.Equal("notes", item.title);
			Metadata.SetMetadata(path, item);
			Assert.Equal("not a movie", File.ReadAllText(path));
		}
	}
}
