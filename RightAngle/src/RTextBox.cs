/*
 * Base text box for the app's forms. It fixes the font, size, padding and brushes, and swaps the
 * background and border on focus changes and on enable changes. Left and Top write Canvas attached
 * properties only when the value changes. A mouse press on a plain text box asks RTextKeyboard to
 * show itself, while RNumericEdit handles its own keyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using static RightAngle.DoubleExtensions;
using static RightAngle.RMisc;
using static RightAngle.StringExtensions;

namespace RightAngle
{
  // Represents RA standard textbox. Sets proper margins, border, background brush, alignment etc.
  internal class RTextBox : TextBox
  {
    private double      mLeft;
    private double      mTop;

    public RTextBox(double width, FontFamily? fontFamily = null, double fontSize = double.NaN)
    {
      Width           = width;
      FontFamily      = fontFamily ?? UILib.BigFont;
      FontSize        = fontSize.IsNaN() ? 21 : fontSize;
      Padding         = Geo.Thk(2);
      Height          = FontFamily.GetHeight(FontSize) + 4;

      IsEnabledChanged += OnIsEnabledChanged;
      FocusVisualStyle = null;
      SelectionBrush   = null;
      
      BorderThickness  = new Thickness(RTextBoxBorderThickness);
      BorderBrush      = RBrushes.TextBoxBorder;
      Foreground       = RBrushes.Text;
      Background       = RBrushes.TextBoxBgrd;
      // WPF's Tab navigation skips these boxes. RCanvas still reaches them on Enter or Tab,
      // because it checks only Focusable, IsEnabled and Visibility.
      IsTabStop        = false;
    }

    public double          Left  { get => mLeft; set { if (!mLeft.EQ(value)) { mLeft = value; Canvas.SetLeft(this, value); } } }
    public double          Top   { get => mTop;  set { if (!mTop.EQ(value)) { mTop  = value; Canvas.SetTop(this,  value); } } }
    public FrameworkElement? Owner  { get; set; }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
      // The flag works once: a single character is swallowed and the flag is cleared, so the next
      // input goes through.
      if (KeyboardManager.NextIsCharFromOtherDevice)
      {
        e.Handled = true;
        KeyboardManager.NextIsCharFromOtherDevice = false;
      }
      
      base.OnTextInput(e);
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
      base.OnGotFocus(e);
      Background = RBrushes.FocusBgrd;
      BorderBrush = RBrushes.StatusSelectionBorder;
      // Selecting everything on focus lets the first keystroke replace the old content.
      SelectAll();
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
      base.OnLostFocus(e);
      Background = RBrushes.TextBoxBgrd;
      BorderBrush = RBrushes.TextBoxBorder;
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
      base.OnPreviewMouseDown(e);
      if (this is not RNumericEdit)
        e.Handled = RTextKeyboard.ShowIfNotVisible(this, e.GetPosition(RA.MainWin));
    }

    private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsEnabled)
      {
        Background = IsFocused ? RBrushes.FocusBgrd : RBrushes.TextBoxBgrd;
        Foreground = RBrushes.Text;
        BorderBrush = RBrushes.StatusSelectionBorder;
      }
      else
      {
        Background = RBrushes.UIReadOnlyBgrd;
        Foreground = RBrushes.ReadOnlyText;
        BorderBrush = RBrushes.TextBoxBorder;
      }
    }
  }
}
