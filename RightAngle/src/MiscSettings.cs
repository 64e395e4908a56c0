/*
 * Four modal dialogs built on RDialog. TraceSettings collects trace axis, trigger, sampling time
 * and total time and writes them to the machine through DataComm only when Done is clicked. The
 * caller reads the file names, auto-save flag and folder back through its properties.
 * ChoiceChooser shows one button per option and returns a 1-based pick through a static field.
 * MiscSettings offers unit and language choices plus buttons that open other editors, and it
 * builds its language list once and caches it statically. ScreenSizeEditor stores a new screen
 * size and restarts the main window when the size differs; every dialog here subscribes its
 * handlers with PWatch in the constructor and removes them with PUnwatch in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static RightAngle.CoreStrings;

namespace RightAngle
{
  class TraceSettings : RDialog
  {
    /// <summary>
    /// Not readonly because OnStoreLocClicked replaces it. It starts as the constructor argument,
    /// and callers read the final value through AutoSaveFolder.
    /// </summary>
    private string mAutoSaveFolder;
    private readonly RTextChoice mAxis;
    private readonly RTextChoice mTrigger;
    private readonly RNumericEdit mSamplingTime;
    private readonly RNumericEdit mTotalTime;
    private readonly RTextBox mName;
    private readonly RTextBox mBaseName;
    private readonly RCheckbox mAutoSave;
    /// <summary>
    /// Source and sink of the trace bytes; its HasTraceData decides in the constructor whether the
    /// View button exists at all.
    /// </summary>
    private readonly ITraceInfo mPgm;
    private readonly RButton mAttach;
    private readonly RButton mView;
    private readonly RButton mStoreLoc;
    private readonly TraceView mTraceView;

    public TraceSettings(TraceView view, ITraceInfo pgm, string name, string baseName, bool autoSaveTrace, string autoSaveFolder) : base(view)
    {
      // We will call DataComm.It.WriteXXXX to change the settings as soon as Done is clicked.
      // All other control functions are not associated with real-time machine controlling.
      // They are only in effect when we visit this dialog again and the values are read back.
      mTraceView = view;
      mPgm = pgm;

      Width = 445;
      Height = 495;
      Caption = _(Chart_Settings);

      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = RBrushes.DlgBgrd;
      BorderThickness = RBorderThickness;

      // top is the running y position of each row and grows by 40 or 45 per row. Labels are placed
      // by Right = rightPos and the input controls start at x = left.
      int top = 54; int left = 175; int rightPos = 280; int w1 = 260; int w2 = 250;
      Children.Add(new RLabel(_(CoreStrings.Name), w1) { Right = rightPos, Top = top });
      Children.Add(mName = new RTextBox(w2) { Left = left, Top = top, Height = 30, Text = name });
      mName.Owner = this;

      top += 45;
      Children.Add(new RLabel(_(CoreStrings.Axis), w1) { Right = rightPos, Top = top });
      Children.Add(mAxis = new RTextChoice(100, 30, RBrushes.CtrlBgrd) { Left = left, Top = top - 5 });
      // Offered axes are the display names of axes that are neither BG type nor dummy, together
      // with "Y", and the whole sequence is reversed. Action maps each of these strings back to an
      // axis byte.
      mAxis.Choices = RUtils.Brake.Axes.Where(a => a.Type != Axis.EType.BG && a.Dummy == false).Select(a => a.DisplayName).ConcatSingle("Y").Reverse();
      // TY1 and TY2 are added only with tandem enabled; Action translates them to the fixed bytes
      // 126 and 127 instead of looking up an axis.
      if (Parameters.IsTandemEnabled) mAxis.Choices = mAxis.Choices.Concat(new string[] { "TY1", "TY2" });

      top += 40;
      Children.Add(new RLabel(_(CL_Sampling_Time), w1) { Right = rightPos, Top = top });
      Children.Add(mSamplingTime = new RNumericEdit(5, 100, EMeasure.Time) { Left = left, Top = top, Height = 30 });
      mSamplingTime.Min = 5;
      mSamplingTime.Max = 2000;
      Children.Add(new RLabel(UI.GetUnitLegend(EMeasure.Time)) { Left = left + 100, Top = top + 2 });
      mSamplingTime.Owner = this;

      top += 40;
      Children.Add(new RLabel(_(CL_Total_Time), w1) { Right = rightPos, Top = top });
      Children.Add(mTotalTime = new RNumericEdit(10, 100, EMeasure.TimeInS) { Left = left, Top = top, Height = 30 });
      Children.Add(new RLabel(UI.GetUnitLegend(EMeasure.TimeInS)) { Left = left + 100, Top = top + 2 });
      mTotalTime.Min = 1;
      mTotalTime.Max = 60;
      mTotalTime.Owner = this;

      top += 45;
      Children.Add(new RLabel(_(CoreStrings.Trigger), w1) { Right = rightPos, Top = top });
      Children.Add(mTrigger = new RTextChoice(w2, 30, RBrushes.CtrlBgrd) { Left = left, Top = top - 5 });
      // The position of each entry is what Action writes as the TriggerID byte (None is 0, Force
      // 1, Angle 2 and so on), so reordering this array changes what the machine receives.
      mTrigger.Choices = new string[] { _(CL_Trigger_None), _(CL_Trigger_Force), _(CL_Trigger_Angle), _(CL_Trigger_Displacement), _(CL_Trigger_Valve) };

      top += 40;
      Children.Add(mAttach = MakeButton(_(Attach_Trace_Data), left, top));
      mAttach.PWatch(AttachTraceData);
      // The View button is created only when the program already holds trace data, so mView can
      // stay null; OnClosed unwatches it with ?. for that reason, and the dialog grows by 40 to
      // fit the extra row.
      if (mPgm.HasTraceData)
      {
        top += 40;
        Children.Add(mView = MakeButton(_(View_Trace_Data), left, top));
        mView.PWatch(ViewTraceData);
        Height += 40;
      }

      top += 40;
      Children.Add(mAutoSave = new RCheckbox(_(Auto_Save_trace_data), null, double.NaN, 30) { Left = left, Top = top });
      mAutoSave.Checked = autoSaveTrace;
      mAutoSave.WhiteTick = true;

      top += 40;
      Children.Add(new RLabel(_(Trace_Data_Filename), w1) { Right = rightPos, Top = top });
      Children.Add(mBaseName = new RTextBox(w2) { Left = left, Top = top, Height = 30, Text = baseName });
      mName.Owner = this;

      top += 40;
      Children.Add(mStoreLoc = MakeButton(_(Select_store_location), left, top));
      mAutoSaveFolder = autoSaveFolder;
      mStoreLoc.PWatch(OnStoreLocClicked);

      OKCancel = true;
      mToolBar.PWatch(Action);

      // Deferred through DoAfter so the focus request runs after construction instead of inside
      // it.
      UILib.DoAfter(0, () => mSamplingTime.Focus());
    }

		/// <summary>
		/// Sanitized on every read from the current text, so the caller gets the value as it stands
		/// when the dialog closes.
		/// </summary>
		public string FileName => mName.Text.SanitizeFilename();
    public string BaseFileName => mBaseName.Text.SanitizeFilename();
    public bool AutoSaveTrace => mAutoSave.Checked;
    public string AutoSaveFolder => mAutoSaveFolder;

		/// <summary>
		/// Every handler attached in the constructor is detached here; mView is only attached when
		/// trace data existed.
		/// </summary>
		protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
      mToolBar.PUnwatch(Action);
      mAttach.PUnwatch(AttachTraceData);
      mStoreLoc.PUnwatch(OnStoreLocClicked);
      mView?.PUnwatch(ViewTraceData);
    }

    /// <summary>
    /// Reads TraceFile.dat from the data folder and attaches its bytes; if the file is absent the
    /// click does nothing and shows no message.
    /// </summary>
    private void AttachTraceData(object o, ERAProp prop)
    {
      string file = RA.DataFile("TraceFile.dat");
      if (System.IO.File.Exists(file))
        mPgm.AttachTraceData(System.IO.File.ReadAllBytes(file));
    }

    /// <summary>
    /// Writes the program's trace bytes to tmp.dat, reloads the view from it and closes with true.
    /// Because Action is not involved, none of the machine writes happen on this path.
    /// </summary>
    private void ViewTraceData(object o, ERAProp prop)
    {
      string file = RA.DataFile("tmp.dat");
      System.IO.File.WriteAllBytes(file, mPgm.GetTraceData());
      mTraceView.Reload(file);
      DialogResult = true;
    }

    /// <summary>
    /// Shared by Done and Cancel; any property change other than a click is ignored.
    /// </summary>
    private void Action(object o, ERAProp prop)
    {
      if (prop != ERAProp.Click) return;
      bool done = mToolBar.ClickedCmd == ECmd.Done;
      if (done)
      {
        // Only Done writes to the machine; Cancel skips every write. The trace source (the axis
        // byte) is written first, before trigger, sampling and total time.
        DataComm.It.WriteByte(TraceAdr.AxisID,
            mAxis.SelectedChoice == "TY1" ? (byte)126 : mAxis.SelectedChoice == "TY2" ? (byte)127 : mAxis.SelectedChoice == "Y" ? RUtils.Brake["Y1"].ID
            : RUtils.Brake.Axes.First(a => a.DisplayName == mAxis.SelectedChoice).ID);
        DataComm.It.WriteByte(TraceAdr.TriggerID, (byte)mTrigger.Selection);
        // The sampling time passes through Round(5) before the cast to short; the total time (1 to
        // 60 s) is cast directly.
        DataComm.It.WriteShort(TraceAdr.SampleTime, (short)mSamplingTime.Value.Round(5));
        DataComm.It.WriteShort(TraceAdr.TotalTime, (short)mTotalTime.Value);
      }
      // True only for Done, so the caller can tell Cancel apart.
      DialogResult = done;
    }
    private void OnStoreLocClicked(object o, ERAProp p)
    {
      // Opens in the current folder; the folder is replaced only when the picker returns true, so
      // cancelling keeps the old one.
      var dlg = new FileOpenDlg(_(FreeHand_store_location_title), mAutoSaveFolder, "", true);
      if (dlg.ShowDialog() == true)
        mAutoSaveFolder = dlg.SelectedFolder;
    }

    /// <summary>
    /// Fixed 250 by 30 raw-text button placed at the given position.
    /// </summary>
    private static RButton MakeButton(string caption, int x, int y)
    {
      var btn = new RButton(ERTag.RawText, 250, 30) { Left = x, Top = y };
      btn.Text = caption;
      return btn;
    }
  }

  class ChoiceChooser : RDialog
  {
    private const int TextSize = 21;
    /// <summary>
    /// Static, so the result outlives the dialog instance. Choose resets it to 0 before showing,
    /// which means closing without a click returns 0.
    /// </summary>
    static int sChoice;

    readonly RButton[] mChoices;

    public ChoiceChooser(RDialog parent, ECmd[] choices, string[] text) : base(parent, true)
    {
      Background = RBrushes.DlgBgrd;
      int ypos = 30;
      mChoices = new RButton[choices.Length];
      // Without captions the localized command names are used; with captions, text needs at least
      // as many entries as choices.
      if (text == null) text = choices.Select(a => _(a)).ToArray();
      for (int i = 0; i < choices.Length; i++)
      {
        mChoices[i] = new RButton(ERTag.RawText, 480, 40, null, TextSize) { Left = 20, Top = ypos };
        mChoices[i].Text = text[i];
        mChoices[i].PWatch(Action);
        Children.Add(mChoices[i]);
        ypos += 50;
      }
      // Buttons are 40 high on a 50 pitch starting at 30. For three choices ypos ends at 180,
      // which becomes the Height, and the Width is the widest button plus 40.
      Height = ypos;
      Width = mChoices.Max(a => a.Width) + 40;
    }
    /// <summary>
    /// Hides the base Choose with new. It returns 1 for the first option, 2 for the second, and 0
    /// if the dialog closed without a click.
    /// </summary>
    new public static int Choose(RDialog parent, ECmd[] options, string[] text = null)
    {
      sChoice = 0;
      var chooser = new ChoiceChooser(parent, options, text);
      chooser.ShowDialog();
      return sChoice;
    }
    protected override void OnClosed(EventArgs e)
    {
      mChoices.ForEach(a => a.PUnwatch(Action));
      base.OnClosed(e);
    }
    private void Action(object sender, ERAProp prop)
    {
      var choice = sender as RButton;
      if (choice == null) return;
      // The +1 keeps 0 free to mean no choice.
      sChoice = mChoices.IndexOf(choice) + 1;
      Close();
    }
  }

  class MiscSettings : RDialog
  {
    private const int TextSize = 24;
    /// <summary>
    /// Both caches are filled on first use and shared by every MiscSettings instance.
    /// </summary>
    private static List<ELangCode> _langCode;
    private static (ELangCode, string)[] _languages;

    private readonly RDropDownList mUnit;
    private readonly RDropDownList mLanguage;
    private readonly RButton mClose;
    private readonly RButton mMaterial;
    private readonly RButton mMachineSettings;
    private readonly RButton mToolCatalog;
    private readonly RButton mScreenSize;
    public MiscSettings() : base(null, true)
    {
      Background = RBrushes.DlgBgrd;
      Name = ERNames.MiscSettings.ToString();

      Width = 440;
      int top = 10;
      RLabel lbl;

      // Unit Choice: mm or inch
      Children.Add(lbl = new RLabel("", 200, 40, null, TextSize) { RTag = ERTag.Unit, Left = 10, Top = top + 5 });
      Children.Add(mUnit = new RTextChoice(200, 40, null, TextSize)
      {
        Choices = new string[] { "mm", "inch" }, Left = 220, Top = top, Name = ERTag.Unit.ToString()
      });
      // Selection 1 means inch and 0 means mm, matching the order of Choices; UnitChanged maps it
      // back the same way.
      mUnit.Selection = RALib.Unit == EUnit.Inch ? 1 : 0;
      mUnit.PWatch(UnitChanged);
      top += 50;

      // Language
      Children.Add(lbl = new RLabel("", 200, 40, null, TextSize) { RTag = ERTag.Language, Left = 10, Top = top + 5 });
      Children.Add(mLanguage = new RTextChoice(200, 40, null, TextSize)
      {
        Choices = Languages.Select(a => a.Item2), Left = 220, Top = top, Name = ERTag.Language.ToString(), DontChangeWidth = true, ClipToBounds = true,
        MaxChoiceDisplayHeight = UILib.ScreenSize.Item2
      });
      // Languages is also the source of the Choices, so a selection index points into the same
      // array; LangChanged ignores a selection of -1.
      mLanguage.Selection = Languages.IndexOf(a => a.Item1 == UILib.Language);
      mLanguage.PWatch(LangChanged);
      top += 50;

      Children.Add(mMaterial = MakeButton(ERTag.EditMaterials, top));
      mMaterial.PWatch(OnMaterialEdit);
      mMaterial.Name = ERTag.EditMaterials.ToString();
      top += 50;

      Children.Add(mScreenSize = MakeButton(ERTag.ScreenSize, top));
      mScreenSize.PWatch(OnSizeChanged);
      mScreenSize.Name = ERTag.ScreenSize.ToString();
      top += 50;

      Children.Add(mToolCatalog = MakeButton(ERTag.ToolCatalogues, top));
      mToolCatalog.PWatch(OnCatalogEdit);
      mToolCatalog.Name = ERTag.ToolCatalogues.ToString(); 
      top += 50;

      Children.Add(mMachineSettings = MakeButton(ERTag.MachineSettings, top));
      mMachineSettings.PWatch(OnMachineSettingsEdit);
      mMachineSettings.Name = ERTag.MachineSettings.ToString();
      top += 50;

      Children.Add(mClose = MakeButton(ERTag.Cancel, top));
      mClose.Name = ERNames.Close.ToString();
      mClose.PWatch(ButtonChanged);

      // Seven rows on a 50 pitch from 10: the Cancel row sits at 310 and the Height becomes 360.
      Height = top + 50;
    }

    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
      mUnit.PUnwatch(UnitChanged);
      mLanguage.PUnwatch(LangChanged);
      mMaterial.PUnwatch(OnMaterialEdit);
      mScreenSize.PUnwatch(OnSizeChanged);
      mToolCatalog.PUnwatch(OnCatalogEdit);
      mMachineSettings.PUnwatch(OnMachineSettingsEdit);
      mClose.PUnwatch(ButtonChanged);
    }

    /// <summary>
    /// A UserLevel of -1 means the level is not known yet. FastExit sets it to 10 without asking,
    /// otherwise the UserLevel dialog asks; if the level is still -1 afterwards, the settings
    /// editor is not opened.
    /// </summary>
    public static void EditMachineSettings(RDialog parent)
    {
      if (AllSettings.UserLevel == -1) // require that user level is determined first s.t. same outcome whether accessing from here or startup as early as the user level dialog would not get to display
      {
        if (MUtil.FastExit) AllSettings.UserLevel = 10;
        else
        {
          var dlg = new UserLevel(parent, AllSettings.UserLevel, false);
          if (dlg.ShowDialog() == true) AllSettings.UserLevel = dlg.Level;
        }
      }
      if (AllSettings.UserLevel != -1)
      {
        bool single = Parameters.AllowSingleBendPgm;
        var dlg = new EditSettings(UILib.ScreenSize.Item1, UILib.ScreenSize.Item2);
        dlg.ShowDialog();
        // The XOR is true only when AllowSingleBendPgm changed inside the editor, so the main UI
        // refresh runs only then.
        if (single ^ Parameters.AllowSingleBendPgm)
          RA.MainWin.RefreshSettingsUI(true); // refresh UI
      }
    }

    private void ButtonChanged(object o, ERAProp prop)
    {
      var btn = o as RButton;
      if (btn == mClose) Close();
    }

    private void LangChanged(object o, ERAProp prop)
    {
      var dd = o as RDropDownList;
      if (dd == null || dd.Selection == -1) return;
      // The index maps straight into Languages, whose order matches the dropdown's Choices.
      UILib.Language = Languages[dd.Selection].Item1;
    }

    private static RButton MakeButton(ERTag tag, int top) => new RButton(tag, 400, 40, UILib.BigFont, TextSize, false) { Left = 20, Top = top };
    /// <summary>
    /// This dialog is closed before the size editor is shown.
    /// </summary>
    private void OnSizeChanged(object o, ERAProp prop)
    {
      Close();
      var se = new ScreenSizeEditor();
      se.ShowDialog();
    }
    private void OnMaterialEdit(object o, ERAProp prop)
    {
      // Config is synced only when the material editor returns true.
      if (new MaterialEditor(this).ShowDialog() == true)
        RALib.PgmSrc.SyncConfig();
    }
    private void OnMachineSettingsEdit(object o, ERAProp prop) => EditMachineSettings(this);

    private void OnCatalogEdit(object o, ERAProp prop)
    {
      // Closes first; the catalog is synced only when ToolCatalog.Run reports true.
      Close();
      if (ToolCatalog.Run()) RALib.PgmSrc.SyncConfig();
    }
    private void UnitChanged(object o, ERAProp prop)
    {
      var tc = o as RDropDownList;
      // Selection 0 gives MM and any other value gives Inch.
      RALib.Unit = tc.Selection == 0 ? EUnit.MM : EUnit.Inch;
    }

    /// <summary>
    /// Codes 0 through 28 as ELangCode values, with UP left out; the list is built once and then
    /// reused.
    /// </summary>
    private static List<ELangCode> LangCode
    {
      get
      {
        if (_langCode == null)
        {
          _langCode = new List<ELangCode>();
          for (int i = 0; i < 29; i++)
          {
            var lang = (ELangCode)i;
            if (lang != ELangCode.UP) _langCode.Add(lang);  // exclude the upgrade panel   
          }
        }
        return _langCode;
      }
    }
    /// <summary>
    /// Display names for codes that ToFXLang maps to Unknown; Languages falls back to this table
    /// for them.
    /// </summary>
    private readonly static (ELangCode, string)[] _raOnlyLanguages =
      {
        (ELangCode.SR, "Bosanski"),
        (ELangCode.CR, "Hrvatski"),
        (ELangCode.TEN, "Valdano English"),
        (ELangCode.VT, "Tiếng Việt"),
        (ELangCode.RO, "Română"),
      };
    /// <summary>
    /// For each code in LangCode order, the name comes from this local table when the Flux mapping
    /// is Unknown, and otherwise from Flux.FX.Languages matched by integer value. A code found in
    /// neither gets a null name (the default tuple or lang?.Item2) and is left out, so the dropdown
    /// lists only named languages.
    /// </summary>
    private static (ELangCode, string)[] Languages
    {
      get
      {
        if (_languages == null)
        {
          var fxLanguages = Flux.FX.Languages;
          var list = new List<(ELangCode, string)>();
          foreach (var raCode in LangCode)
          {
            var fxCode = raCode.ToFXLang();
            string langName = null;
            if (fxCode == Flux.API.ELanguage.Unknown) // no tranlstion offered by fx
              langName = _raOnlyLanguages.FirstOrDefault(a => a.Item1 == raCode).Item2;
            else
            {
              var lang = fxLanguages.FirstOrDefault(a => (int)a.Item1 == (int)fxCode);
              langName = lang?.Item2;
            }
            if (langName != null) list.Add((raCode, langName));
          }
          _languages = list.ToArray();
        }
        return _languages;
      }
    }
  }
  class ScreenSizeEditor : RDialog
  {
    readonly RNumericEdit mWidth;
    readonly RNumericEdit mHeight;

    /// <summary>
    /// Width is limited to 800 to 1920 and height to 600 to 1080, and both start from the stored
    /// screen size.
    /// </summary>
    public ScreenSizeEditor() : base(null, true)
    {
      Width = 330;
      Height = 180;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = RBrushes.DlgBgrd;

      Children.Add(new RLabel(_(Screen_Width), 140) { Left = 20, Top = 20 });
      Children.Add(mWidth = new RNumericEdit(UILib.ScreenSize.Item1, 100) { Left = 170, Top = 20, Height = 30 });
      mWidth.Min = 800;
      mWidth.Max = 1920;
      mWidth.Owner = this;

      Children.Add(new RLabel(_(Screen_Height), 140) { Left = 20, Top = 70 });
      Children.Add(mHeight = new RNumericEdit(UILib.ScreenSize.Item2, 100) { Left = 170, Top = 70, Height = 30 });
      mHeight.Owner = this;
      mHeight.Min = 600;
      mHeight.Max = 1080;
      OKCancel = true;
      mToolBar.PWatch(Action);

      UILib.DoAfter(0, () => mWidth.Focus());
    }

    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
      mToolBar.PUnwatch(Action);
    }
    /// <summary>
    /// Any click closes the dialog. Only Done with a size that differs from the stored one stores
    /// it and restarts the main window; Done with the same size just closes.
    /// </summary>
    private void Action(object o, ERAProp prop)
    {
      if (prop != ERAProp.Click) return;
      if (mToolBar.ClickedCmd == ECmd.Done)
      {
        int w = (int)mWidth.Value;
        int h = (int)mHeight.Value;
        if (UILib.ScreenSize.Item1 != w || UILib.ScreenSize.Item2 != h)
        {
          UILib.ScreenSize = new Tuple<int, int>(w, h);
          RA.MainWin.Restart();
        }
      }
      Close();
    }
  }
}
