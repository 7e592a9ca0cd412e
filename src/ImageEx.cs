/*
 * Image control that carries the shown row's media type and guid as dependency properties, so XAML
 * can bind them from the row and handlers can read them from the control.
 */
using System.Windows;
using System.Windows.Controls;

namespace JetFiler
{
	/// <summary>
	/// サムネイル表示用の Image。表示する行の mediatype と guid を持つ
	/// </summary>
	public class ImageEx : Image
	{
		/// <summary>
		/// Registered without metadata, so the defaults are 0 for MediaType and null for Guid until
		/// a binding sets them.
		/// </summary>
		public static readonly DependencyProperty MediaTypeProperty = DependencyProperty.Register("MediaType", typeof(int), typeof(ImageEx));
		public static readonly DependencyProperty GuidProperty = DependencyProperty.Register("Guid", typeof(string), typeof(ImageEx));

		public int MediaType
		{
			get { return (int)GetValue(MediaTypeProperty); }
			set { SetValue(MediaTypeProperty, value); }
		}

		public string Guid
		{
			get { return (string)GetValue(GuidProperty); }
			set { SetValue(GuidProperty, value); }
		}
	}
}
