/*
 * Full-screen dialog that creates a new bend profile or edits one loaded from a file. A null file
 * name builds a new one-segment profile from the current material settings and names it with the
 * next free name. A clone made at open is compared on Done to decide whether to ask about saving.
 * The button bar drives Settings, Extrude and Done, and profile changes refresh the status line.
 * Extrude saves the profile and hands it to the profile list for extrusion.
 */
using System.Windows.Controls;
using Flux.API;

namespace RightAngle;

// ---------------------------------------------------------
// EditProfile
// ---------------------------------------------------------

internal class EditProfile : RDialog
{
    private readonly string mFileName;
    private readonly ProfileEditor mProfileEdit;
    private readonly RLabel mStatus;
    private readonly Profile mBackUp;

    public EditProfile(string fileName) : base(null, false, false, true, true, false)
    {
        // A null file name means a new profile; otherwise the profile is loaded from that file.
        bool isNew = fileName == null;
        Profile prof = isNew ?
            new Profile(BendMaterial.All[0].Name, 2) :
            Profile.Load(fileName);

        if (isNew)
        {
            // A new profile starts with one segment, and its material data, K-factor and extrude
            // length come from the program's current material settings.
            prof.AddSeg(new PrSeg(prof, 200, Math.PI / 2));
            PgmSettings.MatlSettings.SaveTo(prof.MiscData);
            prof.KFactor = PgmSettings.MatlSettings.GetKFactor(Math.PI / 2);
            prof.ExtrudeLength = 500;
        }

        mFileName = fileName ?? GetNextProfileName();

        Caption = $"{(isNew ? 2 : 3).X()}  •  {38.X()}  •  {Path.GetFileNameWithoutExtension(mFileName)}";
        Name = ERNames.EditProfile.ToString();

        ButtonBar = true;
        mButtonBar.Top = 60;
        mButtonBar.AvailableHeight = UILib.ScreenSize.Item2 - mButtonBar.Top;
        mButtonBar.Splits = new int[] { 8 };
        BtnBarRightGap = RMisc.RightGap;

        // Settings and Extrude come first, then seven empty slots, then Done.
        mButtonBar.Cmds = new ECmd[] {
            ECmd.Settings, ECmd.Extrude, 
            ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None,
            ECmd.Done
        };

        mStatus = new RLabel("");
        Children.Add(mStatus);

        // Events
        mButtonBar.PWatch(Action);

        Children.Add(mProfileEdit = new ProfileEditor(prof) { Left = 60, Top = 60 });
        mProfileEdit.PWatch(OnProfChanged);
        mProfileEdit.Width = mButtonBar.Left - 60;
        mProfileEdit.Height = UILib.ScreenSize.Item2 - 110;

        // The baseline for Done's change check is taken after the editor is built around the
        // profile.
        mBackUp = mProfileEdit.Prof.Clone();

        RProfileViewChanger profViewChanger = new(mProfileEdit, true) { Left = 3, Top = 200 };
        Children.Add(profViewChanger);

        SetStatus();
    }

    public string FileName => mFileName;

    protected override void OnEmergencyShutdown(object o, ERAProp prop)
    {
        // Saves the profile before the base shutdown handling runs.
        Save();
        base.OnEmergencyShutdown(o, prop);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        mButtonBar.PUnwatch(Action);
        mProfileEdit.PUnwatch(OnProfChanged);
    }

    public static string GetNextProfileName(string name = null)
    {
        // Builds the full path inside the profile folder and forces the fxprf extension.
        string GetFullPath(string c) => Path.ChangeExtension(Path.Combine(RALib.ProfileFolder, c), "fxprf");

        // With a base name, RA.GenerateNextFilename chooses the path; its first item is the name
        // used.
        if (name != null) return RA.GenerateNextFilename(GetFullPath(name)).Item1;

        string fileName;
        // Without a name, it tries P1, P2, and so on and returns the first path with no file; if
        // P1 and P2 exist it returns P3.
        for (int i = 1; ; i++)
        {
            fileName = GetFullPath("P" + i);
            if (!File.Exists(fileName)) break;
        }
        return fileName;
    }

    public static void CopyProfProperty(Profile prof, MatlSettings matlSettings, bool copyExtrude = false)
    {
        prof.Thickness = matlSettings.Thickness;
        prof.MatlName = matlSettings.Material.Name;
        matlSettings.SaveTo(prof.MiscData);
        prof.KFactor = matlSettings.GetKFactor(Math.PI / 2);
        matlSettings.SaveTo(prof.MiscData);
        prof.Radius = matlSettings.GetBendRadius(Math.PI / 2);
        // Extrude length is copied only on request; Extrude asks for it and Settings does not.
        if (copyExtrude) prof.ExtrudeLength = matlSettings.ExtrudeLength;
    }

    public void SetStatus()
    {
        Profile prof = mProfileEdit.Prof;
        mStatus.Text = $"{prof.MatlName}, {prof.Thickness.ToSWithUnit()} ({prof.ExtrudeLength.ToSWithoutUnit()} x {prof.UnfoldLength.ToSWithUnit()})";
        // The status is right-aligned 170 from the screen's right edge and 50 above its bottom.
        mStatus.Left = UILib.ScreenSize.Item1 - mStatus.Width - 170;
        mStatus.Top = UILib.ScreenSize.Item2 - 50;
    }

    private void OnProfChanged(object sender, ERAProp prop) => SetStatus();

    private void Action(object sender, ERAProp prop)
    {
        // Commits any pending in-place edit so the commands below see its value.
        mProfileEdit.CommitAndKillTinyEdit();

        Profile prof = mProfileEdit.Prof;
        switch (mButtonBar.ClickedCmd)
        {
            case ECmd.Done:
                // The profile counts as changed if its geometry differs from the backup or its
                // stored material data does.
                if (!prof.SimilarTo(mBackUp) || !RA.SameAs(mBackUp.MiscData, prof.MiscData))
                {
                    // The user is asked about saving only when the profile has more than one
                    // segment; Close runs whether or not it was saved.
                    if (prof.Count > 1 && PromptBox.AskYesNo(this, 39.X()))
                        Save();
                }
                Close();
                break;
            case ECmd.Extrude:
                {
                    // A profile with one segment or fewer cannot be extruded; an error toast is
                    // shown and the dialog stays open.
                    if (prof.Count <= 1) { Toast.Error(40.X()); break; }
                    if (PgmSettings.Run(this, MatlSettings.Get(prof.MiscData), prof.Thickness, PgmSettings.EMode.Extrusion))
                    {
                        // The dialog closes first, and then the updated profile is saved and
                        // passed to the profile list for extrusion.
                        Close();
                        CopyProfProperty(prof, PgmSettings.MatlSettings, true);
                        prof.Save(mFileName);
                        ProfileList.It.ExtrudeProfile(prof, mFileName);
                    }
                }
                break;
            case ECmd.Settings:
                {
                    if (PgmSettings.Run(this, MatlSettings.Get(prof.MiscData), prof.Thickness, PgmSettings.EMode.Default))
                    {
                        CopyProfProperty(prof, PgmSettings.MatlSettings);
                        // New material settings can change thickness and radius, so the view is
                        // refit and the pen rebuilt.
                        mProfileEdit.ZoomExtends();
                        mProfileEdit.InvalidatePen();
                        SetStatus();
                    }
                }
                break;
        }
    }

    private void Save() => mProfileEdit.Prof.Save(mFileName);
}
