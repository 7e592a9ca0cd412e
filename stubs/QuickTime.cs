// Stand-in for the QuickTime ActiveX control (QTOControlLib, QTOLibrary, AxQTOControlLib), which no package
// registry serves. It holds only what QtWindow calls: the control keeps the URL it was given and the movie of
// that URL, whose Play and Stop change its state. It draws nothing and plays nothing.
using System.Windows.Forms;

namespace QTOControlLib
{
	public enum QTSizingModeEnum
	{
		qtControlFitsMovie,
		qtMovieFitsControl
	}
}

namespace QTOLibrary
{
	public interface IQTMovie
	{
		void Play(float rate);
		void Stop();
	}
}

namespace AxQTOControlLib
{
	public class QTMovie : QTOLibrary.IQTMovie
	{
		public QTMovie(string url)
		{
			URL = url;
		}

		public string URL { get; private set; }

		/// <summary>
		/// 再生速度。0 は停止中
		/// </summary>
		public float Rate { get; private set; }

		public void Play(float rate)
		{
			Rate = rate;
		}

		public void Stop()
		{
			Rate = 0;
		}
	}

	public class AxQTControl : Control
	{
		private string url;

		public QTOControlLib.QTSizingModeEnum Sizing { get; set; }

		/// <summary>
		/// 設定すると、その URL のムービーが Movie になる
		/// </summary>
		public string URL
		{
			get { return url; }
			set
			{
				url = value;
				Movie = string.IsNullOrEmpty(value) ? null : new QTMovie(value);
			}
		}

		public QTMovie Movie { get; private set; }
	}
}
