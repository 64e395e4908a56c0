using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using EnterpriseRA;
using Flux.API;
using Petrel;

namespace RightAngle;

/// <summary>
/// The main window. It runs the start-up (saved statics, settings, theme, logging, plug-ins,
/// communication), then hosts the mode selector with the page of each master mode: the home and
/// create button stacks and the program list. The licence is checked once it is shown. Shutting
/// it down stops the program.
/// </summary>
internal class HomePage : RDialog, INotifyRAPropChanged
{
   public enum ESetupSheet { Show, ShowIfNecessary, DontShow }

   #region Constructor
   public HomePage(App app) : base(StartUp(), false, state: EAppState.HomePage)
   {
      Name = ERNames.RAMainWindow.ToString();
      RA.MainWin = this;

      // Plug-ins: the brick index is built once, so the switch is set before the first GetAll.
      Brick.DisableBrickMechanism = !MUtil.BrickEnabled;
      BUtils.Init();
      // Its wait pumps through the main window's dispatcher.
      UILib.CreateRenderWindow();

      StartComm();
      BuildUI();
      InitOptions();
      _ = new MessageDisplay();
      GoToMode(EMasterMode.Home);
      Loaded += (_, _) => {
         if (CheckLicence())
            HookDevices();
      };
      AttachOrDetachSaveTrace();
   }

   /// <summary>
   /// Runs before the RDialog base constructor, which already reads the theme brushes and saved
   /// statics.
   /// </summary>
   static RDialog? StartUp()
   {
      PStaticAttribute.AddAssembly(typeof(HomePage).Assembly);
      PStaticAttribute.Load(RA.DataFile("pstatic.curl"));
      MLib.InitSettings();
      UILib.Init();
      PLog.Init();
      PLog.Reset();
      return null;
   }

   /// <summary>
   /// Runs once the main window is shown, which the licence dialogs mask. A refused licence or
   /// an expired OEM date ends the program here.
   /// </summary>
   bool CheckLicence()
   {
      // ActivateRA also shuts the application down when the permit is still not valid on close.
      if (!Permit.IsValid)
         new ActivateRA().ShowDialog();
      if (Permit.IsValid && !ChangeOEMDate.IsValid)
         PromptBox.Alert(this, 3002.X(), false);
      else if (Permit.IsValid)
         return true;
      ShutDown();
      return false;
   }
   #endregion

   #region Communication
   public static bool IsCommInitialized { get; private set; }

   static void StartComm()
   {
      var machine = PressBrake.RTMachine;
      machine.ErrorMessageReceived += OnErrorMessage;
      machine.HintMessagesReceived += OnHints;
      // Start falls back to the demo controller itself and returns the reason as a message.
      var msg = machine.Start();
      IsCommInitialized = true;
      if (!msg.IsBlank())
         RaiseError(EMessage.Warning, msg);
   }

   static void StopComm()
   {
      if (!IsCommInitialized)
         return;
      var machine = PressBrake.RTMachine;
      machine.Stop();
      machine.ErrorMessageReceived -= OnErrorMessage;
      machine.HintMessagesReceived -= OnHints;
      IsCommInitialized = false;
   }

   static void OnErrorMessage(EMessage type, string msg, string id) => RaiseError(type, msg, id);

   static void OnHints((EMessage, string)[] hints)
   {
      MessageDisplay.ClearHints();
      foreach (var (type, text) in hints)
         MessageDisplay.AddMessage(type, true, text);
   }

   /// <summary>
   /// Shows a message in the message window and hands it to the message plug-ins. Safe to call
   /// from any thread.
   /// </summary>
   public static void RaiseError(EMessage type, string msg, string id = "")
   {
      if (type == EMessage.Error)
         BUtils.OnErrorMsg(id, msg);
      else if (type == EMessage.Warning)
         BUtils.OnWarningMsg(id, msg);
      PLog.OutL(type == EMessage.Error ? ELog.Error : ELog.Warning, msg);
      var win = RA.MainWin;
      if (win is null)
         return;
      win.Dispatcher.BeginInvoke(() => MessageDisplay.AddMessage(type, false, msg));
   }

   void HookDevices()
   {
      KeyboardManager.HookRawHandle(this);
      // Serial measuring reads the port, which its setter opens only when it is changed.
      if (Parameters.OCBMethod == EOCBMeasureMethod.Serial)
         KeyboardManager.WatchSerialPort();
      else if (!Parameters.OCBDeviceName.IsBlank())
         KeyboardManager.Watch(Parameters.OCBDeviceName, Parameters.OCBEndChar, 0);
      if (!Parameters.BarCodeDeviceName.IsBlank())
         KeyboardManager.Watch(Parameters.BarCodeDeviceName, Parameters.BarCodeEndChar, Parameters.BarCodeTimeOut);
   }

   public static void AttachOrDetachSaveTrace()
   {
      PressBrake.RTMachine.TraceCompleted -= TraceView.AutoSave;
      if (TraceView.AutoSaveTrace)
         PressBrake.RTMachine.TraceCompleted += TraceView.AutoSave;
   }
   #endregion

   #region Settings
   /// <summary>
   /// Re-reads the settings files after they were edited or replaced.
   /// </summary>
   public static void InitSettings()
   {
      MLib.ClearSettings();
      MLib.InitSettings();
      RA.RefreshConfig();
      if (IsCommInitialized)
         PressBrake.RTMachine.Reload();
   }

   /// <summary>
   /// Loads the data of the machine that RALib.MachineID now names.
   /// </summary>
   public static void InitMachine()
   {
      PressBrake.Unload();
      InitSettings();
   }

   public void InitOptions()
   {
      if (OptionsDlg.It is null)
         new OptionsDlg();
      OptionsDlg.RefreshOptions();
   }

   /// <summary>
   /// Rebuilds the pages after a setting that changes them (such as the single-bend program
   /// button) was edited.
   /// </summary>
   public void RefreshSettingsUI(bool rebuild)
   {
      if (rebuild)
         BuildUI();
      GoToMode(Mode);
   }

   /// <summary>
   /// Closes the open dialogs and builds the main window again with the current screen size and
   /// theme. With reloadMachine the settings are re-read and the communication is restarted too.
   /// </summary>
   public void Restart(bool reloadMachine = false)
   {
      AutoShutdownMgr.It.PFire(ERAProp.CloseWindow);
      if (reloadMachine) {
         StopComm();
         InitMachine();
         // The link was stopped: it is opened again before the machine starts on it.
         _ = DataComm.It.Init();
         StartComm();
      }
      UILib.Init();
      this.InitRAWindow();
      BuildUI();
      InitOptions();
      GoToMode(EMasterMode.Home);
   }

   public void ShutDown()
   {
      if (mShutDown)
         return;
      mShutDown = true;
      StopComm();
      BUtils.Exit();
      PLog.FlushAndStop();
      KeyboardManager.CloseHandle();
      Application.Current.Shutdown();
   }
   #endregion

   #region Programs
   /// <summary>
   /// Loads and checks out the program, then shows the setup sheet as opt asks and runs it.
   /// </summary>
   public void CheckAndRun(string file, int setupNo = -1, ESetupSheet opt = ESetupSheet.ShowIfNecessary)
   {
      var (pgm, error) = BendProgram.GetFromFile(file, setupNo, true);
      if (!error.IsBlank())
         PromptBox.Alert(this, error, false);
      // A 3D program runs one setup: the only one, or the one the operator picks (-1: cancelled).
      if (pgm is Pgm3D && setupNo == -1) {
         setupNo = pgm.SetupChangeCount > 1 ? SelectSetup.Select(pgm) : 0;
         pgm = setupNo == -1 ? null : BendProgram.GetFromFile(file, setupNo).program;
      }
      if (pgm is null || !RA.CanCheckOut(pgm, ECheckoutReason.RunProgram, 215))
         return;
      if (opt == ESetupSheet.ShowIfNecessary)
         opt = pgm.SetupChangedSinceLastRun() ? ESetupSheet.Show : ESetupSheet.DontShow;
      if (opt == ESetupSheet.DontShow)
         PgmRunner.Run(this, pgm, setupNo);
      else if (pgm.DirectPgm)
         new MiniSetupSheet(pgm).ShowDialog();
      else
         new SetupSheet(pgm, setupNo == -1 ? pgm.SetupNo : setupNo).ShowDialog();
   }

   public void EditProgram(string file)
   {
      GoToMode(EMasterMode.Edit);
      ProgList.It.Select(file);
      ProgList.It.Edit(file);
   }

   public void UpdateSelectedPgm() => ProgList.It?.ReloadSelected();

   public void ProgramsModified() => ProgList.It?.SourceChanged();
   #endregion

   #region Modes and pages
   public EMasterMode Mode => mMode;

   public void GoToMode(EMasterMode mode)
   {
      switch (mode) {
         case EMasterMode.Off:
            ShutDown();
            return;
         case EMasterMode.Settings:
            mModeSelector.SelectedMode = mode;
            mModeSelector.InvalidateVisual();
            new MiscSettings().ShowDialog();
            mode = EMasterMode.Home;
            break;
      }
      mMode = mode;
      mModeSelector.SelectedMode = mode;
      mModeSelector.InvalidateVisual();
      mHomeStack.Visibility = mode == EMasterMode.Home ? Visibility.Visible : Visibility.Collapsed;
      mCreateStack.Visibility = mode == EMasterMode.Create ? Visibility.Visible : Visibility.Collapsed;
      var list = mode is EMasterMode.Edit or EMasterMode.Run;
      mProgList.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
      var pts = mode switch {
         EMasterMode.Home => mHomeStack.ConnectionPts,
         EMasterMode.Create => mCreateStack.ConnectionPts,
         _ => mProgList.ConnectionPts.Take(1).ToArray()
      };
      mConnector.Update(mModeSelector.ConnectionPt, pts, (mModeSelector.Left + mModeSelector.Width + PageLeft) / 2);
      mConnector.InvalidateVisual();
      if (list) {
         mProgList.EditMode = mode == EMasterMode.Edit;
         mProgList.Refresh();
      }
      PFire(ERAProp.ModeChanged);
   }

   void BuildUI()
   {
      mModeSelector?.PUnwatch(OnModeSelected);
      mHomeStack?.PUnwatch(OnButton);
      mCreateStack?.PUnwatch(OnButton);
      foreach (var old in new UIElement[] { mModeSelector, mHomeStack, mCreateStack, mProgList, mConnector })
         Children.Remove(old);

      mModeSelector = new ModeSelector { Left = RMisc.LeftGap, Top = 60 };
      mModeSelector.Modes = Enum.GetValues<EMasterMode>();
      mModeSelector.PWatch(OnModeSelected);

      EButton[] create = Parameters.AllowSingleBendPgm
         ? [EButton.Profile, EButton.DXF, EButton.Model3D, EButton.DirectProgram, EButton.ManualProgram]
         : [EButton.Profile, EButton.DXF, EButton.Model3D, EButton.DirectProgram];
      mHomeStack = MakeStack([EButton.Jog, EButton.ToolInventory, EButton.Settings]);
      mCreateStack = MakeStack(create);

      mProgList = new ProgList { Left = PageLeft, Top = 20 };
      mProgList.UpdateSizeAndReload(Width - PageLeft, Height - 20);
      mConnector = new Connector();
      foreach (var elem in new UIElement[] { mConnector, mModeSelector, mHomeStack, mCreateStack, mProgList })
         Children.Add(elem);
   }

   LargeButtonStack MakeStack(EButton[] buttons)
   {
      var stack = new LargeButtonStack(buttons, buttons.Select(a => a.ToString()).ToArray()) { Left = PageLeft, Top = 60 };
      stack.Regenerate();
      stack.PWatch(OnButton);
      return stack;
   }

   double PageLeft => RMisc.LeftGap + 400;

   void OnModeSelected(object o, ERAProp prop)
   {
      if (prop == ERAProp.ModeChanged)
         GoToMode(mModeSelector.SelectedMode);
   }

   void OnButton(object o, ERAProp prop)
   {
      if (prop != ERAProp.Click || o is not LargeButtonStack stack)
         return;
      switch (stack.LastClicked) {
         case EButton.Profile:
            new ProfileList().ShowDialog();
            break;
         case EButton.DXF:
            new ImportDXF(true, null, true).ShowDialog();
            break;
         case EButton.Model3D:
            new Import3D(null, false).ShowDialog();
            break;
         case EButton.DirectProgram:
            if (new DirectPgmEditor(new PgmDirect(new Part())).ShowDialog() == true)
               ProgramsModified();
            break;
         case EButton.ManualProgram:
            RunSingleBend();
            break;
         case EButton.Jog:
            // Jogging from here teaches into a scratch step, not into a program.
            AxisJogPanel.Run(this, new StepDirect(new PgmDirect(new Part())));
            break;
         case EButton.ToolInventory:
            ToolInventoryPanel.Run(ToolInventoryPanel.EMode.Inventory, null);
            break;
         case EButton.Settings:
            new MiscSettings().ShowDialog();
            break;
      }
   }

   /// <summary>
   /// The single-bend program is kept in one file of the data folder, which its runner saves.
   /// </summary>
   void RunSingleBend()
   {
      var file = RA.DataFile(SingleBendFile);
      var pgm = File.Exists(file) ? BendProgram.GetFromFile(file, -1).program : null;
      if (pgm is null) {
         var direct = new PgmDirect(new Part()) { FileName = file };
         direct.Steps.Add(new StepDirect(direct));
         pgm = direct;
      }
      PgmRunner.Run(this, pgm, -1, true);
   }
   const string SingleBendFile = "SingleBend.fx";

   protected override void OnClosed(EventArgs e)
   {
      base.OnClosed(e);
      ShutDown();
   }
   #endregion

   #region INotifyRAPropChanged
   public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => RA.PWatch(ref mPropChangedHandler, handler, file, line);

   public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);

   public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
   #endregion

   RAPropChangedHandler mPropChangedHandler;
   EMasterMode mMode;
   bool mShutDown;
   ModeSelector mModeSelector;
   LargeButtonStack mHomeStack, mCreateStack;
   ProgList mProgList;
   Connector mConnector;
}
