/*
 * Run shows the editor modally for one BendMachine. The constructor fills both used lists with the
 * machine's punch and die valencies as enum name strings, and the four button handlers move the
 * selected string from one list to the other and mark the dialog dirty. When the toolbar reports
 * Done after any move, Action parses the used strings back into EBValency arrays and replaces the
 * machine's arrays; otherwise the machine is left untouched.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RightAngle
{
    using Flux.API;
    using Petrel;

    /// <summary>
    /// Modal editor that moves punch and die valency strings between a used list and an available
    /// list. The used lists start from the machine; the available lists start empty.
    /// </summary>
    sealed class MCValencyEditor : RDialog
    {
        /// <summary>
        /// The machine whose PunchValency and DieValency arrays are replaced, and only on Done.
        /// </summary>
        private readonly BendMachine mMachine;
        private readonly RButton mPVAdd, mPVRemove, mDVAdd, mDVRemove;
        private readonly RListBox mPVAvailable, mPVUsed, mDVAvailable, mDVUsed;

        /// <summary>
        /// Set by every move that finds a selection and never cleared, so moving an item out and
        /// back still counts as a change and rewrites the same values.
        /// </summary>
        private bool mDirty;

        public static void Run(BendMachine machine)
        {
            new MCValencyEditor(machine).ShowDialog();
        }

        /// <summary>
        /// The base close runs first, and the handlers are detached afterwards.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            mToolBar.PUnwatch(Action);
            mPVAdd.PUnwatch(AddPunchValency);
            mPVRemove.PUnwatch(RemovePunchValency);
            mDVAdd.PUnwatch(AddDieValency);
            mDVRemove.PUnwatch(RemoveDieValency);
        }

        private MCValencyEditor(BendMachine machine)
            : base(null, true, false, true, false, true, double.NaN, 0)
        {
            Width = 830; Height = 590;
            Background = RBrushes.DlgBgrd; Caption = "Machine Valencies";
            OKCancel = true; mToolBar.PWatch(Action);
            mMachine = machine;
            Children.Add(new RLabel("Punch Valency", 170) { Left = 20, Top = 50 });
            Children.Add(new RLabel("Die Valency", 170) { Left = 20, Top = 290 });
            Children.Add(new RLabel("Available:", 100) { Left = 500, Top = 50 });
            Children.Add(new RLabel("Available:", 100) { Left = 500, Top = 290 });

            // The Add buttons move from the right-hand available list (x 500) to the left-hand
            // used list (x 20), as their "<" shows, and the Remove buttons move the other way.
            Children.Add(mPVAdd = MakeButton("< Add", 350, 170));
            Children.Add(mPVRemove = MakeButton("> Remove", 350, 120));
            mPVAdd.PWatch(AddPunchValency); mPVRemove.PWatch(RemovePunchValency);
            Children.Add(mDVAdd = MakeButton("< Add", 350, 410));
            Children.Add(mDVRemove = MakeButton("> Remove", 350, 360));
            mDVAdd.PWatch(AddDieValency); mDVRemove.PWatch(RemoveDieValency);

            Children.Add(mPVUsed = new RListBox(20, 80, 300, 180));
            Children.Add(mPVAvailable = new RListBox(500, 80, 300, 180));
            Children.Add(mDVUsed = new RListBox(20, 320, 300, 180));
            Children.Add(mDVAvailable = new RListBox(500, 320, 300, 180));
            // Each valency is stored by its enum name, which is what lets Action read it back with
            // Enum.Parse.
            mPVUsed.Choices = mMachine.PunchValency.Select(a => a.ToString()).ToList();
            mDVUsed.Choices = mMachine.DieValency.Select(a => a.ToString()).ToList();
        }

        /// <summary>
        /// Any toolbar command closes; Done first writes the edited used lists back to the machine.
        /// </summary>
        private void Action(object o, ERAProp prop)
        {
            if (mDirty && mToolBar.ClickedCmd == ECmd.Done)
            {
                // The used lists hold only enum names that came from the machine and were moved
                // between lists, so the parse can read each string back. The arrays keep the list
                // order, with newly added items at the end.
                mMachine.PunchValency = mPVUsed.Choices.Select(System.Enum.Parse<EBValency>).ToArray();
                mMachine.DieValency = mDVUsed.Choices.Select(System.Enum.Parse<EBValency>).ToArray();
            }
            Close();
        }

        /// <summary>
        /// The list is read out, changed and assigned back so the list box shows the new contents.
        /// Each of the four move handlers follows this pattern.
        /// </summary>
        private void AddPunchValency(object o, ERAProp prop)
        {
            string key = mPVAvailable.SelectedText;
            // With nothing selected the click does nothing, and mDirty keeps its value.
            if (string.IsNullOrEmpty(key)) return;

            var Used = mPVUsed.Choices;
            var Available = mPVAvailable.Choices;

            // Example: used [A, B] and available [C]; selecting C and clicking Add gives used [A,
            // B, C] and available [].
            Used.Add(key); Available.Remove(key);
            mPVUsed.Choices = Used; mPVAvailable.Choices = Available;
            mDirty = true;
        }

        private void RemovePunchValency(object o, ERAProp prop)
        {
            string key = mPVUsed.SelectedText;
            if (string.IsNullOrEmpty(key)) return;

            var Used = mPVUsed.Choices;
            var Available = mPVAvailable.Choices;

            // A string is never in both lists, so Remove takes out the single copy of the
            // selection.
            Used.Remove(key); Available.Add(key);
            mPVUsed.Choices = Used; mPVAvailable.Choices = Available;
            mDirty = true;
        }

        private void AddDieValency(object o, ERAProp prop)
        {
            string key = mDVAvailable.SelectedText;
            if (string.IsNullOrEmpty(key)) return;

            var Used = mDVUsed.Choices;
            var Available = mDVAvailable.Choices;

            Used.Add(key); Available.Remove(key);
            mDVUsed.Choices = Used; mDVAvailable.Choices = Available;
            mDirty = true;
        }

        private void RemoveDieValency(object o, ERAProp prop)
        {
            string key = mDVUsed.SelectedText;
            if (string.IsNullOrEmpty(key)) return;

            var Used = mDVUsed.Choices;
            var Available = mDVAvailable.Choices;

            Used.Remove(key); Available.Add(key);
            mDVUsed.Choices = Used; mDVAvailable.Choices = Available;
            mDirty = true;
        }

        private static RButton MakeButton(string text, int left, int top)
        {
            // All four move buttons share this size, font and left-aligned raw text, so only the
            // label and position differ.
            RButton btn = new RButton(ERTag.RawText, 130, 36, UILib.BigFont, 19, true, TextAlignment.Left, 7) { Text = text, Left = left, Top = top };
            return btn;
        }
    }
}
