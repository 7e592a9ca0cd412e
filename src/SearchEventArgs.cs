/*
 * Routed event arguments that carry a search keyword, which starts as an empty string rather than
 * null.
 */
using System.Windows;

namespace JetFiler
{
	public class SearchEventArgs : System.Windows.RoutedEventArgs
	{
		private string m_keyword = "";

		public string Keyword {
			get { return m_keyword; }
			set { m_keyword = value; }
		}
		public SearchEventArgs() : base() {
		}
		public SearchEventArgs(System.Windows.RoutedEvent routedEvent) : base(routedEvent) {
		}
	}
}
