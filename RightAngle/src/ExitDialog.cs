/*
 * Modal dialog that shows one stacked button per option and returns the index of the one clicked.
 */
namespace RightAngle;

internal class ExitDialog : RDialog
{
    private int mResult;

    public ExitDialog(RDialog parent, string caption, string[] options) : base(parent, true, false, true)
    {
        Caption = caption;
        Name = ERNames.ExitDialog.ToString();
        Background = RBrushes.DlgBgrd;

        for (int j = 0; j < options.Length; j++)
        {
            // Copies the loop index so each button's handler keeps its own value and not the
            // shared loop variable.
            int i = j;
            RButton mOptionUI = new(ERTag.RawText, 315, 40) { Left = 30, Top = 60 + j * 60, Tag = j };
            mOptionUI.Text = options[j];
            mOptionUI.Name = $"{ERNames.Option}_{j}";
            mOptionUI.MouseUp += (a, b) => { mResult = i; Close(); };
            Children.Add(mOptionUI);
        }

        Width = 375;
        // One 60-pixel row per option plus one for the caption, so 3 options give 240.
        Height = (options.Length + 1) * 60;
    }

    public int Result => mResult;

    public static int Ask(RDialog parent, string caption, params string[] options)
    {
        ExitDialog dlg = new(parent, caption, options);
        dlg.ShowDialog();
        // Stays 0 if the dialog closes without a click, the same as choosing the first option.
        return dlg.Result;
    }
}
