/*
 * Registers a class handler for SelectionChanged on every TabControlEx. The handler marks the
 * event handled when it bubbled up from a child, so instance handlers see only the tab control's
 * own selection changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace JetFiler
{
	/// <summary>
	/// タブの切り替えのときだけ SelectionChanged を通すタブコントロール。
	/// 中のリストの SelectionChanged はバブルしてくるが、タブの切り替えではないので止める
	/// </summary>
	public class TabControlEx : TabControl
	{
		static TabControlEx()
		{
			EventManager.RegisterClassHandler(typeof(TabControlEx), SelectionChangedEvent, new SelectionChangedEventHandler(OnAnySelectionChanged));
		}

		private static void OnAnySelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.OriginalSource != sender) {
				e.Handled = true;
			}
		}
	}
}
