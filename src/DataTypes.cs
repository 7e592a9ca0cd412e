using System;
using System.Collections.Generic;
using System.IO;

namespace JetFiler
{
	/// <summary>
	/// content テーブルの値 (MediaType 列)
	/// </summary>
	public enum MediaType
	{
		MEDIA_UNDEFINED = 0,
		MEDIA_VIDEO = 1,
		MEDIA_AUDIO = 2,
		MEDIA_IMAGE = 3
	}

	/// <summary>
	/// 登録済みのファイルを見つけたときの扱い
	/// </summary>
	public enum AddMode
	{
		ADD,
		ADD_ALL,
		SKIP,
		SKIP_ALL
	}

	public enum PlayerType
	{
		PLAYER_WMP,
		PLAYER_FLASH,
		PLAYER_QT,
		PLAYER_VLC,
		PLAYER_OTHER
	}

	/// <summary>
	/// DEFAULT は Windows の既定のプレイヤー、WINDOW と FULLSCREEN は専用プレイヤーで再生する
	/// </summary>
	public enum PlayMode
	{
		DEFAULT,
		WINDOW,
		FULLSCREEN
	}

	/// <summary>
	/// content テーブルの一行
	/// </summary>
	public class ContentItem
	{
		public Guid guid;
		public string category = "";
		public string title = "";
		public string subtitle = "";
		public string comment = "";
		public int rating;
		public DateTime created;
		public DateTime modified;
		public DateTime registered;
		public string format = "";
		public int duration;
		public int videoSize;
		public long fileSize;
		public string keywords = "";
		public string filename = "";
		public string folder = "";
		public string volumeserial = "";
		public MediaType mediaType = MediaType.MEDIA_UNDEFINED;
		public bool hasPicture;
		public int audioChannels;
		public int audioSamplingRate;
		public int audioBitRate;
	}

	public class DeleteItem
	{
		public string guid { get; set; }
		public string drive { get; set; }
		public string folder { get; set; }
		public string filename { get; set; }
	}

	/// <summary>
	/// extension テーブルの一行。ext はドットなしの小文字、playerArgs は PLAYER_OTHER のコマンドライン (%1 がファイル)
	/// </summary>
	public class ExtensionItem
	{
		public string ext { get; set; } = "";
		public PlayerType playerType { get; set; }
		public string playerArgs { get; set; } = "";
	}

	public class ContentColumnInfo
	{
		public string Name;
		public double Width;
	}

	/// <summary>
	/// ローカルボリュームは mountPoint が "C:"、ネットワークは mountPoint がコンピュータ名で volumeSerial が空
	/// </summary>
	public class VolumeItem
	{
		public DriveType driveType;
		public string mountPoint = "";
		public string volumeLabel = "";
		public string volumeSerial = "";
	}
}
