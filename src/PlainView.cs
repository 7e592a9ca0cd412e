using System.Windows;
using System.Windows.Controls;

namespace JetFiler
{
	/// <summary>
	/// 項目を ItemWidth x ItemHeight のタイルに並べる ListView のビュー。
	/// 並べる WrapPanel は MainWindow.xaml の ItemsPanel がこの大きさに結び付ける
	/// </summary>
	public class PlainView : ViewBase
	{
		public static readonly DependencyProperty ItemWidthProperty = WrapPanel.ItemWidthProperty.AddOwner(typeof(PlainView));
		public static readonly DependencyProperty ItemHeightProperty = WrapPanel.ItemHeightProperty.AddOwner(typeof(PlainView));

		public double ItemWidth
		{
			get { return (double)GetValue(ItemWidthProperty); }
			set { SetValue(ItemWidthProperty, value); }
		}

		public double ItemHeight
		{
			get { return (double)GetValue(ItemHeightProperty); }
			set { SetValue(ItemHeightProperty, value); }
		}
	}
}
