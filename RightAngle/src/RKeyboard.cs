/*
 * Provides on-screen numeric and text keyboards as topmost dialogs; the base class turns each
 * mouse-up into a HandleClick at the click position. Each keyboard keeps one static instance,
 * created on first show and cleared on close. OnRender draws the key grid and records every drawn
 * key rectangle in a map that HandleClick searches, so clicks only hit keys that have been
 * rendered. The numeric keyboard sits beside an RNumericEdit and runs a left-to-right calculator
 * with one pending operator. The text keyboard is centred on the screen and sends editing
 * commands, key presses or text input to any Control.
 */
namespace RightAngle;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

abstract class RKeyboard : RDialog
{
   protected static double sFontSize = 32;

   protected
   RKeyboard() : base(null)
   {
      Topmost = true;
   }

   protected override void
      OnMouseUp(MouseButtonEventArgs e)
   {
      base.OnMouseUp(e);
      var pt = e.GetPosition(this);
      HandleClick(pt.X, pt.Y);
   }

   protected abstract void HandleClick(double x, double y);
}

#pragma warning disable CAC001 // ConfigureAwaitChecker
class
RNumericKeyboard : RKeyboard
{
   static RNumericKeyboard
      sIt;

   /// <summary>
   /// A key in column i, row j starts at margin plus index times pitch; a pitch of 60 and a size of
   /// 52 leave an 8 px gap, so column 2, row 1 is the 52×52 rectangle at (130, 70).
   /// </summary>
   const int
      XPITCH = 60, YPITCH = 60,
      XSIZE = 52, YSIZE = 52,
      XMARGIN = 10, YMARGIN = 10,
      RADIUS = 4;

   RNumericEdit
      mEdit;

   Rect
      mEditRect;

   /// <summary>
   /// Running result of the calculation; NaN means no calculation is pending.
   /// </summary>
   double
      mOldValue = double.NaN;

   /// <summary>
   /// '0' means that no operator is pending; see HasOperator.
   /// </summary>
   char
      mOperator = '0';

   readonly Typeface mTF = UILib.BigFont.GetNormalTypeface();
   /// <summary>
   /// Static, so the rectangles are shared across instances; each render overwrites the same
   /// rectangle keys instead of adding new ones.
   /// </summary>
   static readonly Dictionary<Rect, char>
      mKeyMap = [];

   public
   RNumericKeyboard()
   {
      Width = 252;
      Height = 315;
      Background = Brushes.Transparent;
   }

   public static RNumericKeyboard
      It => sIt;

   public static bool
      IsKeyboardVisible => sIt != null && sIt.Visibility == Visibility.Visible;

   public static bool
      IsVisibleWith(RNumericEdit edit) => sIt != null && sIt.mEdit == edit;

   public bool
      IsInsideEditBox(Point pt) => mEditRect.Contains(pt);

   public static void
   DoShow(RNumericEdit edit)
   {
      ShowImp(edit);
   }

   public static void
   DoHide()
   {
      sIt?.Hide();
   }

   /// <summary>
   /// x starts at the horizontal centre of the edit and y at its top, shifted by the parent Canvas
   /// position; when the edit sits inside its Owner, its rectangle comes from the transform plus
   /// the owner's Canvas position, and y moves to the edit's bottom.
   /// </summary>
   static void
   ShowImp(RNumericEdit edit)
   {
      sIt ??= new();
      if (edit is not null)
      {
         sIt.mEdit = edit;

         double x = edit.Left + edit.Width / 2, y = edit.Top;

         if (edit.Parent is Panel p)
         {
            x += Canvas.GetLeft(p).ToValidNumber();
            y += Canvas.GetTop(p).ToValidNumber();
         }

         var owner = edit.Owner;

         if (edit.Owner != null && edit.IsDescendantOf(edit.Owner))
         {
            var pt = edit.TransformToAncestor(edit.Owner).Transform(new(0, 0));

            var x1 = Canvas.GetLeft(edit.Owner).ToValidNumber();
            var y1 = Canvas.GetTop(edit.Owner).ToValidNumber();
            sIt.mEditRect = new(pt.X + x1, pt.Y + y1, edit.Width, edit.Height);
            x = sIt.mEditRect.Left + edit.Width / 2;
            y = sIt.mEditRect.Top + edit.Height;
         }
         else
            sIt.mEditRect = new(x - edit.Width / 2, y, edit.Width, edit.Height);

         // A centre past 512 puts the keyboard to the left of the edit, otherwise to its right,
         // with a 2 px gap; for x = 600 and width 100, Left = 600 - 50 - 252 - 2 = 296.
         if (x > 512)
            sIt.Left = x - edit.Width / 2 - sIt.Width - 2;
         else sIt.Left = x + edit.Width / 2 + 2;

         // Flips above the edit when the keyboard would come within 58 px of the screen bottom.
         if (y > UILib.ScreenSize.Item2 - sIt.Height - 58)
            sIt.Top = y - edit.Height - sIt.Height - 2;
         else sIt.Top = y + 2;
      }

      sIt.Show();
      UILib.DoAfter(0, () =>
      {
         edit.Focus();

         edit.SelectAll();
      });
      MouseManager.CloseOnClickOutside(sIt);
      MouseManager.ResetTimer();
   }

   protected override void
      HandleClick(double x, double y)
   {
      // Focus goes back to the edit so the raised events reach it; only the first rectangle that
      // contains the point is handled.
      mEdit.Focus();
      foreach (var kv in mKeyMap)
         if (kv.Key.Contains(x, y))
         {
            var ch = kv.Value;
            switch (ch)
            {
               // With all text selected, backspace clears it; otherwise it removes the last
               // character wherever the caret is, clears the pending operator if that character
               // was an operator, and moves the caret to the end.
               case '←':
                  if (mEdit.SelectedText == mEdit.Text)
                     mEdit.Text = "";
                  else if (mEdit.CaretIndex > 0)
                  {
                     if (HasOperator && mEdit.Operators.Contains(mEdit.Text.Last()))
                        ResetOperator();

                     mEdit.Text = mEdit.Text[..^1];
                     mEdit.CaretIndex = mEdit.Text.Length;
                  }
                  break;
               case 'C':
                  mEdit.Text = "";
                  ResetOperator();
                  break;
               case '±':
                  if (!HasOperator)
                  {
                     string text = mEdit.Text;
                     // Toggles a leading minus only while no operator is pending: "5" becomes
                     // "-5", "-5" becomes "5", and an empty text becomes "-".
                     mEdit.Text = text.IsBlank() || text[0] != '-' ? "-" + text : text[1..];
                     mEdit.CaretIndex = mEdit.Text.Length;
                  }
                  break;
               case '+' or '-' or '×' or '÷':
               {
                  bool isBlank = mEdit.Text.IsBlank();
                  bool isProduct = ch is '×' or '÷';
                  // When the whole non-empty text is selected, + or - is typed as plain text that
                  // replaces the selection, and no operator is recorded.
                  if (!isBlank && mEdit.SelectedText == mEdit.Text && !isProduct)
                  {
                     mEdit.RaiseEvent(new TextCompositionEventArgs(
                        InputManager.Current.PrimaryKeyboardDevice, new(InputManager.Current, mEdit, ch.ToString()))
                     { RoutedEvent = TextCompositionManager.TextInputEvent });
                     break;
                  }

                  // An operator is appended only with the caret at the end, never × or ÷ on blank
                  // text, and not straight after an operator when both are in the edit's
                  // Operators; a pending operator is applied first, so "2+3" followed by × sets
                  // the value to 5 before × is added.
                  if (!(isBlank && isProduct) &&
                        mEdit.CaretIndex >= mEdit.Text.Length &&
                        (isBlank ||
                            !mEdit.Operators.Contains(mEdit.Text.Last()) ||
                            !mEdit.Operators.Contains(ch)))
                  {
                     if (HasOperator)
                        ApplyOperator();
                     else if (double.TryParse(mEdit.Text, out double temp))
                        mOldValue = mEdit.GetValue(mEdit.Text);
                     else mOldValue = 0;

                     mOperator = ch;
                     mEdit.Text += $"{mOperator}";
                     mEdit.CaretIndex = mEdit.Text.Length;
                  }
                  break;
               }
               case ' ':
               case '=':
               {
                  // '=' and the tall blank key both finish a pending calculation and then simulate
                  // Enter; the keyboard hides only when the edit reports its value within range.
                  if (HasOperator)
                  {
                     ApplyOperator();
                     mEdit.Value = mOldValue;
                     mEdit.CaretIndex = mEdit.Text.Length;

                     mOldValue = double.NaN;
                  }

                  mEdit.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(mEdit), 0, Key.Enter)
                  { RoutedEvent = Keyboard.PreviewKeyDownEvent });

                  if (mEdit.IsWithinRange)
                     DoHide();

                  break;
               }
               default:
                  mEdit.RaiseEvent(new TextCompositionEventArgs(
                     InputManager.Current.PrimaryKeyboardDevice, new(InputManager.Current, mEdit, ch.ToString()))
                  { RoutedEvent = TextCompositionManager.TextInputEvent });
                  break;
            }
            break;
         }
   }

   double
   GetLastOperand()
   {
      var text = mEdit.Text;
      // The operand is the text after the last occurrence of the current operator, so "-2-3" gives
      // "3"; when the operator is absent, -1 + 1 = 0 takes the whole text.
      int lastOp = mEdit.Text.LastIndexOf(mOperator) + 1;
      string check = text[lastOp..];

      return mEdit.GetValue(check);
   }

   void
   ResetOperator()
   {
      mOperator = '0';
   }

   bool
      HasOperator => mOperator != '0';

   protected override void
      OnRender(DrawingContext dc)
   {
      dc.DrawRectangle(RBrushes.NumericKeyboardBgrd, null, new(0, 0, Width, Height));

      // Read row by row, four keys per row: "÷×-+", "789C", "456←", "123 ", "0.±=".
      string chars = "÷×-+789C456←123 0.±=";

      for (int i = 0; i < 4; i++)
         for (int j = 0; j < 5; j++)
         {
            Brush brush = RBrushes.NearContrast;
            int dx = 1;
            int dy = 1;

            int index = j * 4 + i;
            char ch = chars[index];

            switch (ch)
            {
               // The blank key is drawn two rows tall over the cell of '=' below it; '=' gets dx
               // 0, so it has no rectangle or map entry and only its label appears, and clicks
               // there land on the blank key.
               case ' ':
                  brush = RBrushes.Color200;
                  dy = 2;
                  break;
               case '=':
                  dx = 0;
                  break;
               default:
                  brush = ch == 'C' ? RBrushes.Color160 :
                          "÷×-+←".Contains(ch) ? RBrushes.Color200 :
                          RBrushes.NearContrast;
                  break;
            }
            string str = ch.ToString();
            DrawButton(dc, brush, i, j, str, dx, dy);
         }
   }

   protected override void
      OnClosed(EventArgs e)
   {
      base.OnClosed(e);
      // Clearing the singleton makes the next show create a new keyboard.
      sIt = null;
   }

   void
      ApplyOperator()
   {
      double num = GetLastOperand();

      switch (mOperator)
      {
         case '+':
            mOldValue += num;
            break;
         case '-':
            mOldValue -= num;
            break;
         case '÷':
            if (num > 0)
               mOldValue /= num;
            else mOldValue = 0;

            break;
         case '×':
            mOldValue *= num;
            break;
      }

      // mOldValue keeps the result for chaining, while the operator is cleared.
      mEdit.Value = mOldValue;
      mEdit.CaretIndex = mEdit.Text.Length;
      ResetOperator();
   }

   void
   DrawButton(DrawingContext dc, Brush brush, int x, int y, string str, int dx = 1, int dy = 1)
   {
      double left = XMARGIN + x * XPITCH;
      double top = YMARGIN + y * YPITCH;

      double h = UILib.BigFont.GetHeight(sFontSize);

      if (dx > 0)
      {
         // Spans dx columns and dy rows: dy 2 gives a height of 52 + 60 = 112.
         Rect rect = new(left, top, XSIZE + XPITCH * (dx - 1), YSIZE + YPITCH * (dy - 1));
         dc.DrawRoundedRectangle(brush, null, rect, RADIUS, RADIUS);

         mKeyMap[rect] = str[0];
      }
      // 26 is half the key size, and subtracting half the font height centres the label
      // vertically.
      dc.DrawText(str, mTF, sFontSize, Brushes.Black, left + 26, top + 26 - h / 2, TextAlignment.Center);
   }
}

class RTextKeyboard : RKeyboard
{
   static RTextKeyboard sIt;

   const int
      XPITCH = 64, YPITCH = 64,
      XSIZE = 56, YSIZE = 56,
      XMARGIN = 20, YMARGIN = 20,
      RADIUS = 5;
   Control mEdit;
   /// <summary>
   /// Toggled by the '↑' key; it changes the drawn labels and, through the key map, the typed
   /// characters.
   /// </summary>
   bool miCapital;
   Rect mEditRect;
   readonly Dictionary<Rect, char> mKeyMap = [];
   readonly Typeface mTF = UILib.BigFont.GetNormalTypeface();

   public RTextKeyboard()
   {
      Width = 928;
      Height = 290;
      Background = Brushes.Transparent;
   }

   public static RTextKeyboard
      It => sIt;

   public static bool
      IsKeyboardVisible => It != null && It.Visibility == Visibility.Visible;

   public bool
      IsInsideEditBox(Point pt) => mEditRect.Contains(pt);

   /// <summary>
   /// Shows the keyboard when focus is inside the edit and the keyboard is hidden, and focuses the
   /// edit when it lacks keyboard focus; it returns true if either happened.
   /// </summary>
   public static bool
   ShowIfNotVisible(Control edit, Point pt)
   {
      bool result = false;
      if (edit.IsKeyboardFocusWithin && !IsKeyboardVisible)
      {
         Show(edit, pt);
         result = true;
      }

      if (!edit.IsKeyboardFocused)
      {
         result = true;
         if (!edit.IsFocused)
            edit.Focus();
      }

      return result;
   }

   static void
   Show(Control edit, Point pt, bool iShow = true)
   {
      sIt ??= new();
      if (edit is not null)
      {
         sIt.mEdit = edit;
         // Centred horizontally; a point within height + 55 of the top puts the keyboard at the
         // screen bottom, otherwise it sits 47 px from the top.
         sIt.Left = UILib.ScreenSize.Item1 / 2 - sIt.Width / 2;
         sIt.Top = pt.Y < sIt.Height + 55 ? (UILib.ScreenSize.Item2 - sIt.Height - 5) : 47;
         var ownerProp = edit.GetType().GetProperty("Owner");
         // The owner is found through a property named "Owner" via reflection, or else through
         // Tag.
         var owner = ownerProp == null ? edit.Tag as UIElement : ownerProp.GetValue(edit) as UIElement;
         if (owner != null && edit.IsDescendantOf(owner))
         {
            var offset = edit.TransformToAncestor(owner).Transform(new Point(0, 0));
            sIt.mEditRect = new(offset.X + Canvas.GetLeft(owner), offset.Y + Canvas.GetTop(owner), edit.Width, edit.Height);
         }
         else
            sIt.mEditRect = new(pt.X - edit.Width / 2, pt.Y, edit.Width, edit.Height);
      }

      if (iShow)
      {
         sIt.Show();
         UILib.DoAfter(0, () =>
         {

            edit.Focus();
            // SelectAll is called through reflection, only when the edit type has a method with
            // that name.
            var m = edit.GetType().GetMethod("SelectAll");
            m?.Invoke(edit, []);
         });

         MouseManager.CloseOnClickOutside(sIt);
         MouseManager.ResetTimer();
      }
      else sIt.Hide();
   }

   protected override void HandleClick(
      double x, double y)
   {
      mEdit.Focus();
      foreach (var kv in mKeyMap)
         if (kv.Key.Contains(x, y))
         {
            var ch = kv.Value;
            RoutedCommand cmd = null;
            var k = Key.None;
            // Backspace and the left and right arrows run editing commands; up, down and the enter
            // key ('!') become key presses; '↑' toggles capitals and redraws; any other character
            // is sent as text input.
            switch (ch)
            {
               case '←': cmd = EditingCommands.Backspace; break;
               case '▲': k = Key.Up; break;
               case '◄': cmd = EditingCommands.MoveLeftByCharacter; break;
               case '►': cmd = EditingCommands.MoveRightByCharacter; break;
               case '▼': k = Key.Down; break;
               case '!': k = Key.Enter; break;
               case '↑': miCapital = !miCapital; InvalidateVisual(); return;
            }

            cmd?.Execute(null, mEdit);
            var pSource = PresentationSource.FromVisual(mEdit);
            // Key presses are raised only when the edit has a presentation source.
            if (k != Key.None && pSource != null)
            {
               mEdit.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, pSource, 0, k)
               { RoutedEvent = Keyboard.PreviewKeyDownEvent });
               break;
            }
            else if (cmd != null)
               break;

            mEdit.RaiseEvent(new TextCompositionEventArgs(
               InputManager.Current.PrimaryKeyboardDevice, new(
                  InputManager.Current, mEdit, ch.ToString()))
            { RoutedEvent = TextCompositionManager.TextInputEvent });
            break;
         }
   }

   protected override void OnRender(
      DrawingContext dc)
   {
      dc.DrawRectangle(RBrushes.TextKeyboardBgrd, null, new(0, 0, Width, Height));

      // Read row by row, 14 keys per row: index 39 is the first '.' in row 2, drawn as a
      // double-width enter key, index 40 is skipped because that key covers it, and index 52 is a
      // four-wide space bar.
      string chChars = "1234567890-=←▲qwertyuiop./◄►asdfghjkl<>..▼↑zxcvbnm,~    ";
      string span = "-=./<>,~";

      for (int i = 0; i < 14; i++)
         for (int j = 0; j < 4; j++)
         {
            Brush brush = RBrushes.NearContrast;
            const int dy = 1;
            int dx = 1;

            int index = j * 14 + i;
            string str = chChars[index].ToString();

            // Characters below 255 that are not in span, plus the enter key, get Color200; span
            // characters and the arrow glyphs keep NearContrast.
            if (chChars[index] < 255 && !span.Contains(str) || index == 39)
               brush = RBrushes.Color200;

            switch (index)
            {
               case 40: continue;
               case 39:
                  str = "       enter";
                  dx = 2;
                  // The map entry for the enter key is '!', which HandleClick turns into Enter.
                  DrawButton(dc, brush, i, j, str, dx, dy, '!');
                  continue;
               case 52: dx = 4; break;
            }

            DrawButton(dc, brush, i, j, str, dx, dy);
         }
   }

   protected override void OnClosed(EventArgs e)
   {
      base.OnClosed(e);
      sIt = null;
   }

   void DrawButton(DrawingContext dc,
      Brush brush, int x, int y,
      string str, int dx = 1, int dy = 1, char overrideStr = '-')
   {
      double left = XMARGIN + x * XPITCH;
      double top = YMARGIN + y * YPITCH;

      double h = UILib.BigFont.GetHeight(sFontSize);

      // Only labels shorter than 3 characters change case, so "enter" stays lowercase; the key map
      // stores the uppercase character, so capital letters are typed after a redraw.
      if (miCapital && str.Length < 3)
         str = str.ToUpper();

      if (dx > 0)
      {
         Rect rect = new(left, top, XSIZE + XPITCH * (dx - 1), YSIZE + YPITCH * (dy - 1));
         dc.DrawRoundedRectangle(brush, null, rect, RADIUS, RADIUS);

         // '-' means no override, so the map stores the label's first character.
         mKeyMap[rect] = overrideStr == '-' ? str[0] : overrideStr;
      }
      dc.DrawText(str, mTF, sFontSize, Brushes.Black, left + 28, top + 28 - h / 2, TextAlignment.Center);
   }
}
#pragma warning restore
