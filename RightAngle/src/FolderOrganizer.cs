/*
 * Runs a dialog for choosing the program folder under the program root folder, the sort order and
 * the thumbnail option, and for creating or deleting subfolders. Every control sits at a fixed
 * position on one canvas. Clicks on the vertical toolbar reach Action(ECmd) through a property
 * watch, which dispatches on the clicked command. NewFolder switches the toolbar into a Cancel/OK
 * entry mode with a label and a name box, and Cancel or a successful OK switches it back. Settings
 * are written back to RALib only on Done.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace RightAngle
{
    class FolderOrganizer : RDialog
    {
        /// <summary>
        /// Builds every control here with fixed pixel positions; the tree is limited to folders
        /// under ProgramRootFolder and opens at the current ProgramFolder.
        /// </summary>
        public FolderOrganizer() : base(null, true, false, true) //No parent
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = RBrushes.DlgBgrd;
            Content = mWorkSpace;
            var tabTop = 55;
            var tabHt = 304;
            int wd = 380, lblLeft = 360, rtTop = 0, vTop = 0;

            Width = 750;
            Height = 380;
            
            //Folder selection tree
            mTree = new RDirTree(300, tabHt, double.NaN)
            {
                Left = LMargin,
                Top = tabTop,
                BaseDir = RALib.ProgramRootFolder,
                Dir = RALib.ProgramFolder
            };
            mWorkSpace.Children.Add(mTree);
            
            //Folder sorting options
            mSortBy = new Radiobutton([StringExtensions.X(205), StringExtensions.X(206), StringExtensions.X(207), StringExtensions.X(208)])
            {
                DotMargin = 4,
                Left = wd,
                Top = tabTop,
                Selection = (int)RALib.ProgramSortBy
            };
            // The selection index is seeded from the ESortBy value cast to int and cast back on
            // Done, so the order of the four radio captions must follow the enum order.
            mWorkSpace.Children.Add(mSortBy);

            //Thumbnail option
            mThumbnail = new RCheckbox(StringExtensions.X(209), height: 33)
            {
                WhiteTick = true,
                Left = wd,
                Top = 235,
                Checked = RALib.ShowThumbnails
            };
            mWorkSpace.Children.Add(mThumbnail);

            //Labels
            RLabel rl;
            mWorkSpace.Children.Add(rl = new RLabel(StringExtensions.X(210), 100) { Left = LMargin, Top = TMargin });
            mWorkSpace.Children.Add(rl = new RLabel(StringExtensions.X(211), 100) { Left = lblLeft, Top = TMargin });

            //Vertical toolbar
            mVBar = new VerticalToolbar { Cmds = BasicCmds };
            mWorkSpace.Children.Add(mVBar);
            // vTop and rtTop are both zero, so the toolbar sits flush with the right edge; with
            // Width 750 and a toolbar w wide, Left is 750 - w, and the separator below is drawn at
            // that same x.
            mVBar.Left = Width - mVBar.Width + vTop;
            mVBar.Top = TMargin + rtTop;
            // The watch stays registered for the dialog's lifetime and is removed in OnClosed.
            mVBar.PWatch(Action);

            //Vertical separator
            mWorkSpace.Children.Add(new RLine(mVBar.Left, 0, mVBar.Left, Height, RPens.Separator));
        }

        protected override void OnClosed(EventArgs e)
        {
            mVBar.PUnwatch(Action);
            base.OnClosed(e);
        }
        /// <summary>
        /// The changed property is ignored; any notification acts on whatever command the toolbar
        /// last reports as clicked.
        /// </summary>
        void Action(object o, ERAProp prop) { Action(mVBar.ClickedCmd); }

        void Action(ECmd cmd)
        {
            switch (cmd)
            {
                // Leaves name-entry mode by restoring the basic commands and removing the label
                // and name box that NewFolder added.
                case ECmd.Cancel:
                    mVBar.Cmds = BasicCmds;
                    mWorkSpace.Children.Remove(mLabel);
                    mWorkSpace.Children.Remove(mEdit);
                    break;

                case ECmd.Delete:
                    var path = mTree.Dir;
                    var err = "";

                    // Only an empty folder may be deleted: any file, or failing that any
                    // subdirectory, sets the error message.
                    var items = Directory.GetFiles(path);
                    if (items.Length > 0)
                        err = StringExtensions.X(212);
                    else if ((items = Directory.GetDirectories(path)).Length > 0)
                        err = StringExtensions.X(212);
                    // The root folder is refused even when empty, and this check wins over the
                    // non-empty message.
                    if (path.EqualsIC(RALib.ProgramRootFolder))
                        err = StringExtensions.X(77);
                    if (!err.IsBlank())
                    {
                        Toast.Error(err);
                        break;
                    }
                    else
                    {
                        // A failed delete is ignored silently, and the tree is still reset to the
                        // root below.
                        try { Directory.Delete(path); }
                        catch (Exception) { }
                    }
                    // The tree jumps to the root because the selected folder may no longer exist.
                    mTree.Dir = RALib.ProgramRootFolder;
                    break;

                case ECmd.Done:
                    // Commits the folder, sort order and thumbnail choice in one go, then closes.
                    RALib.ProgramFolder = mTree.Dir;
                    RALib.ProgramSortBy = (ESortBy)mSortBy.Selection;
                    RALib.ShowThumbnails = mThumbnail.Checked;
                    Close();
                    break;

                case ECmd.NewFolder:
                    // Keeps five slots so that OK takes the slot where Done stood in the basic
                    // layout.
                    mVBar.Cmds = [ECmd.None, ECmd.None, ECmd.None, ECmd.Cancel, ECmd.OK];
                    mWorkSpace.Children.Add(mLabel = new RLabel(StringExtensions.X(213), 100) { Left = 360, Top = 296 });
                    var i = 1;
                    string dir;
                    // Tries Folder1, Folder2, … in the selected folder until a name is free; if
                    // Folder1 and Folder2 exist, the box starts with "Folder3".
                    while (Directory.Exists(Path.Combine(mTree.Dir, dir = "Folder" + i)))
                        ++i;
                    mWorkSpace.Children.Add(mEdit = new RTextBox(200)
                    {
                        Text = dir
                    });
                    mEdit.Focus();
                    mEdit.Left = 360;
                    mEdit.Top = 326;
                    break;

                case ECmd.OK:
                    // A blank name falls through to Cancel, but invalid characters, an existing
                    // folder or a failed create break out of the switch and leave the entry mode
                    // open.
                    if (mEdit != null)
                    {
                        if (!mEdit.Text.IsBlank())
                        {
                            if (mEdit.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                break;
                            dir = Path.Combine(mTree.Dir, mEdit.Text);
                            if (Directory.Exists(dir))
                                break;
                            try { Directory.CreateDirectory(dir); }
                            catch (Exception) { break; }
                            // On success the tree selects the new folder before the entry mode
                            // closes.
                            mTree.Dir = dir;
                        }
                    }
                    Action(ECmd.Cancel);
                    break;
            }
        }

        /// <summary>
        /// Created once on first use; Cancel reassigns this same array to the toolbar.
        /// </summary>
        private ECmd[] BasicCmds => mBasicCmds ??= [ECmd.NewFolder, ECmd.Delete, ECmd.None, ECmd.None, ECmd.Done];

        const double LMargin = 20;
        const double TMargin = 20;
        readonly RCheckbox mThumbnail;
        ECmd[] mBasicCmds;
        readonly RDirTree mTree;
        RTextBox mEdit;
        RLabel mLabel;
        readonly Radiobutton mSortBy;
        readonly VerticalToolbar mVBar;
        /// <summary>
        /// The canvas is the dialog's Content, and every control is placed on it through Left/Top.
        /// </summary>
        readonly Canvas mWorkSpace = new();
    }
}
