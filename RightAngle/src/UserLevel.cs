/*
 * Checks a user-level password and lets a stored password be replaced. DataManager decrypts a data
 * file of comma-separated passwords into read-only SecureStrings, one per user choice. It compares
 * SecureStrings through temporary BSTR copies and encrypts a new list back to the file. UserLevel
 * caches the decrypted list statically, copying a bundled resource into place when the data file
 * is missing. On Done it compares the typed password with the chosen user's entry, then either
 * reports that user's level or writes the new password and drops the cache. ChangePassword instead
 * compares against a SecureString passed in and returns the new one.
 */
using Petrel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RightAngle {
    class DataManager {
        /// <summary>
        /// Throws on null and returns false on a length mismatch without decoding anything;
        /// otherwise it compares the plain texts ordinally. Both BSTR copies are zeroed and freed
        /// in finally, even if the conversion or comparison throws.
        /// </summary>
        internal static bool SecureStringEqual(SecureString s1, SecureString s2) {
            if (s1 == null)
                throw new ArgumentNullException(nameof(s1));
            if (s2 == null)
                throw new ArgumentNullException(nameof(s2));

            if (s1.Length != s2.Length)
                return false;

            // Zero marks a BSTR that was never allocated, so finally frees only what exists.
            nint s1ptr = nint.Zero;
            nint s2ptr = nint.Zero;
            try {
                s1ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(s1);
                s2ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(s2);

                string r1 = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(s1ptr);
                string r2 = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(s2ptr);

                return r1.Equals(r2);
            }
            finally {
                if (s1ptr != nint.Zero)
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(s1ptr);
                if (s2ptr != nint.Zero)
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(s2ptr);
            }
        }

        /// <summary>
        /// Joins the entries with commas, the same separator GetData splits on, then writes the
        /// encrypted result through BinaryWriter.Write.
        /// </summary>
        internal static void SaveData(string fileName, string[] pws, string entropy) {
            using var writer = new BinaryWriter(File.OpenWrite(fileName));
            var data = string.Join(",", pws);
            writer.Write(Decryptor.EncryptString(data, entropy));
        }

        /// <summary>
        /// Decrypts the file and splits it on commas. Each piece becomes a read-only SecureString
        /// at the same index, so entry i belongs to user choice i. An empty decrypted string yields
        /// one empty entry.
        /// </summary>
        internal static SecureString[] GetData(string fileName) {
            List<SecureString> reply = [];
            string str = Decryptor.Decrypt(fileName, "ENTROPY_PLACEHOLDER");

            string[] all = str.Split(',');
            foreach (var a in all) {
                var s = new SecureString();
                foreach (char c in a)
                    s.AppendChar(c);

                s.MakeReadOnly();
                reply.Add(s);
            }

            return reply.ToArray();
        }
    }

    class UserLevel : RDialog {
        /// <summary>
        /// Decrypted entries shared by all UserLevel dialogs. Data fills it lazily, and a password
        /// change resets it to null so the next read decrypts the file again.
        /// </summary>
        static SecureString[] sData;
        private readonly RTextChoice mUsers;
        private readonly PasswordBox mPassword, mNewPassword;
        private readonly bool mChangingPassword;
        /// <summary>
        /// Stays -1 unless a password check succeeds outside change mode; it then holds selection +
        /// 1.
        /// </summary>
        public int Level = -1;

        public UserLevel(RDialog parent, int level, bool changePassword = false) : base(parent, true, false, true, false, true) {
            Width = 445;
            string labelName = 439.X(), title = 434.X();
            mChangingPassword = changePassword;
            if (changePassword) {
                title = 497.X();
                labelName = 498.X();
            }
            Caption = title;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = RBrushes.DlgBgrd;
            int top = 60, left = 175, right = (int)Width - 165, width = 260;
            Children.Add(new RLabel(435.X(), width, double.NaN, null, double.NaN, TextAlignment.Right, null) { Right = right, Top = top });
            Children.Add(mUsers = new RTextChoice(200, 30, RBrushes.CtrlBgrd, 21, null) { Left = left, Top = top - 5 });
            mUsers.Choices = [436.X(), 437.X(), 438.X()];
            // Level is 1-based and the selection is 0-based, so level 2 selects the second choice,
            // and -1 falls back to the first.
            mUsers.Selection = level == -1 ? 0 : level - 1;

            top += 40;
            mPassword = MakePasswordBox(labelName, width, right, left, top);
            if (changePassword) {
                top += 40;
                mNewPassword = MakePasswordBox(499.X(), width, right, left, top);
            }
            top += 20;
            // Height grows with the optional second box: 60 + 40 + 20 + 90 = 210 normally, and 250
            // in change mode.
            Height = top + 90;

            OKCancel = true;
            mToolBar.PWatch(Action);

            UILib.DoAfter(0, () => {
                mPassword.Focus();
            });
        }

        /// <summary>
        /// Adds a right-aligned label ending at right and a 200 by 30 password box at (x, y),
        /// hooked to the on-screen keyboard handler.
        /// </summary>
        private PasswordBox MakePasswordBox(string labelName, int minWidth, int right, int x, int y) {
            Children.Add(new RLabel(labelName, minWidth, double.NaN, null, double.NaN, TextAlignment.Right, null) { Right = right, Top = y });
            PasswordBox box;
            Children.Add(box = UI.MakePasswordBox(200, 30));
            box.SetLeft(x).SetTop(y);
            box.Tag = this;
            box.PreviewMouseDown += OnPreviewMouseDown;
            return box;
        }

        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            mToolBar.PUnwatch(Action);
            if (mPassword != null)
                mPassword.PreviewMouseDown -= OnPreviewMouseDown;
            if (mNewPassword != null)
                mNewPassword.PreviewMouseDown -= OnPreviewMouseDown;
        }

        /// <summary>
        /// Acts only on a toolbar mouse-up that carries a command. A wrong current password shows a
        /// warning, clears the box and keeps the dialog open, and Cancel closes with false.
        /// </summary>
        void Action(object o, ERAProp prop) {
            if (mToolBar.ClickedCmd == ECmd.None || prop != ERAProp.MouseUp) return;

            bool okay = mToolBar.ClickedCmd == ECmd.Done;
            if (okay) {
                int selection = mUsers.Selection;
                // Data[selection] compares against the cached entry for the chosen user, loading
                // the file on first use.
                if (!DataManager.SecureStringEqual(mPassword.SecurePassword, Data[selection])) {
                    HomePage.RaiseError(EMessage.Warning, 665.X(), "");
                    mPassword.Clear();
                    return;
                }
                if (!mChangingPassword)
                    Level = selection + 1;
                else {
                    // The entries are stored comma-separated, so a new password can't hold a comma.
                    if (mNewPassword.Password.Contains(',')) {
                        HomePage.RaiseError(EMessage.Warning, "A password can't contain a comma.", "");
                        mNewPassword.Clear();
                        return;
                    }
                    // The list is decrypted again from the file rather than taken from the cache;
                    // the chosen entry is replaced and the whole list rewritten.
                    var arr = Decryptor.Decrypt(DataFile, "ENTROPY_PLACEHOLDER").Split(',');
                    arr[selection] = mNewPassword.Password;
                    DataManager.SaveData(DataFile, arr, "ENTROPY_PLACEHOLDER");
                    // Drops the cache so the next check sees the new password.
                    sData = null;
                }
            }
            DialogResult = okay;
        }

        /// <summary>
        /// Opens the on-screen keyboard for the clicked box. The click is marked handled only when
        /// ShowIfNotVisible returns true.
        /// </summary>
        void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
            e.Handled = RTextKeyboard.ShowIfNotVisible(sender as Control, e.GetPosition(this));
        }

        static string DataFile => RA.DataFile("rightangle.dat");
        /// <summary>
        /// On first use, copies the bundled Core/rightangle.dat resource to the data file if that
        /// file is missing, then decrypts and caches it.
        /// </summary>
        static SecureString[] Data {
            get {
                if (sData == null) {
                    if (!File.Exists(DataFile)) {
                        var stream = ResUtils.OpenRead("Core/rightangle.dat");
                        File.WriteAllBytes(DataFile, stream.ReadAllBytes());
                        stream.Dispose();
                    }
                    sData = DataManager.GetData(DataFile);
                }
                return sData;
            }
        }
    }

    /// <summary>
    /// Verifies a password against a SecureString supplied by the caller rather than the data file,
    /// and hands back the new one.
    /// </summary>
    class ChangePassword : RDialog {
        PasswordBox mPassword, mNewPassword;
        readonly System.Security.SecureString mInput;
        System.Security.SecureString mOutput;

        /// <summary>
        /// Shows the dialog modally and returns the new password, or null when the dialog closes
        /// without a verified Done.
        /// </summary>
        public static System.Security.SecureString Run(RDialog parent, System.Security.SecureString input) {
            ChangePassword dlg = new ChangePassword(parent, input);
            dlg.ShowDialog();
            return dlg.mOutput;
        }

        private ChangePassword(RDialog parent, System.Security.SecureString input) : base(parent, true, false, true, false, true) {
            Width = 393;
            Caption = 497.X();
            mInput = input;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = RBrushes.DlgBgrd;
            // right is 393 - 165 = 228, the edge the labels align to.
            int top = 60, left = 175, right = (int)(Width - 165), width = 260;
            mPassword = MakePasswordBox(498.X(), width, right, left, top);

            top += 40;
            mNewPassword = MakePasswordBox(499.X(), width, right, left, top);

            top += 20;
            Height = top + 90;

            OKCancel = true;
            mToolBar.PWatch(Action);

            UILib.DoAfter(0, () => {
                mPassword.Focus();
            });
        }

        private PasswordBox MakePasswordBox(string labelName, double minWidth, double right, int x, int y) {
            Children.Add(new RLabel(labelName, minWidth, double.NaN, null, double.NaN, TextAlignment.Right, null) { Right = right, Top = y });
            PasswordBox box;
            Children.Add(box = UI.MakePasswordBox(200, 30));
            box.SetLeft(x).SetTop(y);
            box.Tag = this;
            box.PreviewMouseDown += OnPreviewMouseDown;
            return box;
        }

        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            mToolBar.PUnwatch(Action);
            mPassword.PreviewMouseDown -= OnPreviewMouseDown;
            mNewPassword.PreviewMouseDown -= OnPreviewMouseDown;
        }

        /// <summary>
        /// Uses the same gating as UserLevel: only a toolbar mouse-up that carries a command. Done
        /// with a matching current password stores the new box's SecurePassword as the result; a
        /// mismatch shows a warning and clears the box.
        /// </summary>
        void Action(object o, ERAProp prop) {
            if (mToolBar.ClickedCmd == ECmd.None || prop != ERAProp.MouseUp) return;

            bool okay = mToolBar.ClickedCmd == ECmd.Done;
            if (okay) {
                if (!DataManager.SecureStringEqual(mPassword.SecurePassword, mInput)) {
                    HomePage.RaiseError(EMessage.Warning, 665.X(), "");
                    mPassword.Clear();
                    return;
                }
                mOutput = mNewPassword.SecurePassword;
            }
            DialogResult = okay;
        }

        void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
            e.Handled = RTextKeyboard.ShowIfNotVisible(sender as Control, e.GetPosition(this));
        }
    }
}
