/*
 * A text box for numbers that keeps its value in mfValue. The text shows that value multiplied by
 * a scale taken from the measure, and typed text is read back divided by the same scale. With a
 * scale of 10, a value of 2.5 shows as 25 and typing 30 stores 3. IsValid filters keystrokes, and
 * each text change re-parses the text into mfValue and raises ValChanged. OKToDefocus lets RCanvas
 * refuse to move focus on Enter or Tab while the value is out of range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static RightAngle.DoubleExtensions;
using System.Windows.Media;
using System.Linq;
using static RightAngle.StringExtensions;
using static RightAngle.StringResources;
using System;

namespace RightAngle
{
  // Represents a RA standard numeric textbox. Implicit scaling and unit support.
  internal sealed class RNumericEdit : RTextBox
  {
    private double  mfValue;
    
    public bool NanOK = false;
    private readonly int mnDecimals;
    private EMeasure mMeasure;

    public double    Min = double.NaN;
    public double    Max = double.NaN;
    public double    Default = double.NaN;

    private double mScale = 1;
    private double mInvScale = 1;

    private readonly char[] mOperators = { '+', '-', '÷', '×' };

    public RNumericEdit(double val = double.NaN, double width = double.NaN, EMeasure measure = EMeasure.None, FontFamily? fontFamily = null, double fontSize = double.NaN, int decimals = -1) : base(width, fontFamily, fontSize)
    {
      // This runs OnTextChanged while mInvScale is still 1, which seeds mfValue with val;
      // UpdateText then rewrites the text in scaled units.
      Text        = val.ToS();
      mnDecimals  = decimals == -1 ? RALib.DecimalPlace : decimals;
      mMeasure    = measure;
      mScale      = UI.GetScale(mMeasure);
      mInvScale   = 1/mScale;
      UpdateText();
      if (fontFamily == null)
        FontFamily = UILib.MonospacedFont;
      this.DisableContextMenuCmds();
      ContextMenu = null;
    }

    public int    Decimals  => mnDecimals;
    public bool   BlankOnNegative { get; set; }

    public bool IsWithinRange => mfValue.IsWithinRange(Min, Max) || (NanOK && mfValue.IsNaN());

    /// <summary>
    /// Min and Max clamp only when the value is read, and a NaN bound leaves that side open;
    /// mfValue itself keeps any number.
    /// </summary>
    public double Value
    {
      get
      {
        double val = mfValue;
        if (!Min.IsNaN())
          val = Math.Max(val, Min);
        if (!Max.IsNaN())
          val = Math.Min(val, Max);
        return val;
      }
      set
      {
        if (mfValue.EQ(value)) return;
        double old = mfValue;
        mfValue = value;
        // Setting Text runs OnTextChanged, which re-parses the shown text into mfValue, so the
        // stored value becomes whatever the text reads back as.
        UpdateText();
        ValChanged?.Invoke(this, old, Value);
      }
    }

    public EMeasure Unit => mMeasure;
    public event Action<RNumericEdit, double, double>? ValChanged;
    public double GetValue(string text)
    {
      double defaultVal = Default.IsNaN() ? Min : Default;
      return text.ToDouble(defaultVal) * mInvScale;
    }

    public char[] Operators => mOperators;

    /// <summary>
    /// By operator precedence, NaN is accepted when NanOK is set. Otherwise blank text is refused
    /// unless NanOK is set, and the value must be within range.
    /// </summary>
    public bool IsValueOK => (mfValue.IsNaN() && NanOK) || !(!NanOK && Text.IsBlank()) && IsWithinRange;
    
    public bool OKToDefocus()
    {
      if (IsValueOK)
        return true;
      MsgDisplay.ShowErrorBriefly(RangeError(Min, Max, Unit));
      return false;
    }

    public static string RangeError(double min, double max, EMeasure measure)
    {
      int places = RALib.DecimalPlace;
      double scale = UI.GetScale(measure);
      // Bounds are shown in display units, rounded to the app's decimal places.
      min = Math.Round(min * scale, places);
      max = Math.Round(max * scale, places);
      double min1 = min;
      
      return X(StringStrs.RangeErrorFmt, min1.ToS(places), max.ToS(places));
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
      e.Handled = !IsValid(e.Text);
      base.OnTextInput(e);
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
      base.OnPreviewMouseDown(e);
      if (IsKeyboardFocusWithin && !RNumericKeyboard.IsKeyboardVisible) // When we switch to another window and than come back, need to spawn RKeyboard. touch keyboard/RKeyboard switching...
      {
        RNumericKeyboard.DoShow(this);
        e.Handled = true;
      }
      if (!IsKeyboardFocused) // 1st entry or clicked from other numeric edit so we need to move focus
      {
        e.Handled = true;   // Mouse "click" gets suppressed default follow up "down" event in is "EatFirstClick" mode. so need to setup "focus" manually.
        if (!IsFocused)
          Focus();
      }
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
      base.OnTextChanged(e);
      double oldVal = mfValue;
      double defaultVal = Default.IsNaN() ? Min : Default;
      if (Text.IsBlank())
        mfValue = NanOK ? double.NaN : defaultVal;
      else
        mfValue = GetValue(Text);
      
      if (!oldVal.EQ(mfValue))
        ValChanged?.Invoke(this, oldVal, Value);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
      base.OnLostFocus(e);
      RNumericKeyboard.DoHide();
    }

    private bool IsValid(string input)
    {
      string res = Text;
      int insertAt = CaretIndex;
      if (!SelectedText.IsBlank())
      {
        res = Text.Remove(SelectionStart, SelectionLength);
        insertAt = SelectionStart;
      }
      res = res.Insert(insertAt, input);

      // Text that contains an operator skips both the parse check and the decimal limit.
      bool hasOperator = Operators.Any(a => res.Contains(a));

      bool valid = RA.TryParse(res, out _) | hasOperator;
      int decimalIdx = res.IndexOf(".", StringComparison.InvariantCultureIgnoreCase);
      // With 2 decimals, "12.345" gives 6 - 2 = 4 > 3 and is refused, while "12.34" gives 3 and
      // passes.
      if (decimalIdx != -1 && !hasOperator && res.Length - decimalIdx > (Decimals + 1))
        valid = false;
      return valid;
    }

    private void UpdateText()
    {
      double val = Value * mScale;
      Text = val.ToS(Decimals);
      // A NaN value shows an empty box, and so does a negative one when BlankOnNegative is set.
      if (Text == "NaN")
        Text = "";
      if (BlankOnNegative && val < 0)
        Text = "";
    }
  }
}
