/*
 * Shows a dialog that lists version strings and the machine id, one row per entry in sTitles; the
 * info panel reads each value back through the IPgmInfo members this class implements. The dialog
 * closes when a mouse-up is seen on its toolbar, and it drops that toolbar watch when the window
 * closes.
 */
using Flux.API;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RightAngle
{
    /// <summary> Dialog to display info about our versions </summary>
    class VersionInfoDlg : RDialog, IPgmInfo
    {
        static readonly EInfo[] sTitles = new EInfo[]
        {
                EInfo.RAVersion,EInfo.FluxVersion, EInfo.HPBVersion, EInfo.OEMVersion, EInfo.SmartCoreVersion,
                EInfo.VDriveVersion, EInfo.LSVersion, EInfo.MachineId
        };

        public VersionInfoDlg() : base(null, true, false, true, false, true)
        {
            Background = RBrushes.DlgBgrd;
            Caption = "Version Info".X(7);
            Width = 400;
            // The panel is first built at the starting width of 400 only to measure how wide its
            // content wants to be. The window is then set to that width plus 10, a second panel is
            // built at the new width, and only that second panel is added.
            var temp = CreateInfoPanel();
            Width = temp.PossibleWidth() + 10;
            temp = CreateInfoPanel();
            Children.Add(temp);
            Height = temp.Height + 122;
            OK = true;
            mToolBar.PWatch(Action);
        }
        string IPgmInfo.GetInfo(EInfo title)
        {
            // Any exception while reading a value gives an empty string, so one source that fails
            // leaves a blank row instead of stopping the dialog.
            try
            {
                switch (title)
                {
                    case EInfo.RAVersion: return RA.Version;
                    case EInfo.FluxVersion: return Sys.FluxVersion;
                    case EInfo.HPBVersion: return RA.PLCVersion;
                    case EInfo.OEMVersion: return RA.OEMVersion;
                    case EInfo.SmartCoreVersion: return RA.SmartCoreVersion;
                    case EInfo.LSVersion: return DataComm.It.SafetyComm.Version;
                    case EInfo.VDriveVersion: return RA.VDriveVersion;
                    case EInfo.MachineId: return RALib.BMC.Id;
                    default: return "";
                }
            } catch
            {
                return "";
            }
        }
        /// <summary>
        /// No row is highlighted or skipped, so every title in sTitles is shown.
        /// </summary>
        bool IPgmInfo.Highlight(EInfo title) { return false; }
        bool IPgmInfo.Skip(EInfo title) { return false; }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            mToolBar.PUnwatch(Action);
        }
        void Action(object o, ERAProp prop)
        {
            if (o == mToolBar && prop == ERAProp.MouseUp) { Close(); }
        }

        /// <summary> Create the info panel!</summary>
        private RInfoPanel CreateInfoPanel()
        {
            return new RInfoPanel(this, Width)
            {
                Titles = sTitles,
                Top = 50
            };
        }
    }
}
