using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RightAngle
{
  /// <summary>
  /// Canvas that moves focus to the next child when Enter or Tab is pressed.
  /// </summary>
  internal sealed class RCanvas : Canvas
  {
    bool mTabMoved;   // this Tab press already moved focus in OnPreviewKeyDown

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
      /*
       * Controls tabbing w/ "Enter". This is not a normal feature in WPF. We have to implement it here if need.
       */
      base.OnPreviewKeyDown(e);
      mTabMoved = false;
      if (e.Key == Key.Enter || e.Key == Key.Tab)
      {
        bool CanConsider(UIElement elem) => elem.Focusable && elem.IsEnabled && elem.Visibility == Visibility.Visible;
        // An end character coming from another device does not move focus.
        if (!KeyboardManager.NextIsEndCharFromOtherDevice)
        {
          int tabIdx = -1;
          if (Keyboard.FocusedElement is RNumericEdit numEdit)
          {
            tabIdx = numEdit.TabIndex;
            // An invalid numeric entry keeps focus and shows the range error.
            if (!numEdit.OKToDefocus())
            {
              e.Handled = true;
              return;
            }
          }
          // Moves to the next focusable child after the focused one, in Children order, and wraps
          // to the first when none follows.
          UIElement? elem = Children.OfType<UIElement>().SkipWhile(a => !a.IsFocused).Skip(1).FirstOrDefault(CanConsider); // Try iterate in order w/ order dictated by Children
          if (elem == null)
            elem = Children.OfType<UIElement>().FirstOrDefault(CanConsider);
          if (elem == null) // Still null, so some fucked up dynamic situation leaving TabIndexes out of whack...we have to maually handle this
          {
            var numEdits = this.FindLogicalChildren<RNumericEdit>(CanConsider).ToList(); // Try tabbing BTw/ RNE's in dynamically ordered fashion.
            // int.MaxValue is the default TabIndex, so this ordering is used only when every edit
            // has an explicit one.
            if (numEdits.All(a => a.TabIndex != int.MaxValue)) // Every tab index is set
            {
              // Picks the next higher TabIndex and wraps to the lowest-listed edit after the last.
              elem = numEdits.Where(a => a.TabIndex > tabIdx).OrderBy(a => a.TabIndex).FirstOrDefault();
              elem ??= numEdits.FirstOrDefault();
            }
          }

          if (elem != null && !elem.IsFocused)
          {
            elem.Focus();
            mTabMoved = e.Key == Key.Tab;
          }
        }
      }
    }

    // Runs after the children's own key handlers, and keeps WPF's tab navigation from moving focus
    // a second time.
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      if (mTabMoved && e.Key == Key.Tab)
        e.Handled = true;
      mTabMoved = false;
    }
  }
}
