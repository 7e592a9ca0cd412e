/*
 * Text box that raises a bubbling OnSearch routed event carrying its current text when Enter is
 * pressed. Parent elements can handle the search without a reference to the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JetFiler
{
	/// <summary>
	/// Enter キーで、入力した文字を Keyword にした OnSearch を発生させるテキストボックス
	/// </summary>
	public class SearchTextBox : TextBox
	{
		/// <summary>
		/// Bubble routing lets any ancestor in the element tree subscribe to this event.
		/// </summary>
		public static readonly RoutedEvent OnSearchEvent = EventManager.RegisterRoutedEvent(
			"OnSearch", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

		public event RoutedEventHandler OnSearch
		{
			add { AddHandler(OnSearchEvent, value); }
			remove { RemoveHandler(OnSearchEvent, value); }
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter) {
				var args = new SearchEventArgs(OnSearchEvent);
				// The text is passed exactly as typed, without trimming, and may be empty.
				args.Keyword = Text;
				RaiseEvent(args);
				// Marking Enter as handled keeps it from routing further; the base handler still
				// runs after.
				e.Handled = true;
			}
			base.OnKeyDown(e);
		}
	}
}
