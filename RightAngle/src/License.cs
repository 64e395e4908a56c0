/*
 * Serializes parameter objects and presents the license dialogs. ParamWriter walks object graphs
 * by reflection and sends each Id-tagged property to an IOutParam sink, either a text file or a
 * compact binary file. SettingsWriter walks the same kind of graph by property order and builds an
 * aligned, human-readable report encoded as UTF-8 bytes. License shows the license info and
 * per-feature lights, and can activate or release the license through Permit. Its expiry row leads
 * through OEMDatePassword and ChangeOEMDate to OEMDateChanger, which set an earlier OEM expiry
 * date; ChangeOEMDate stores that date and the OEM password in a data file seeded from an embedded
 * resource.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Petrel;
using EnterpriseRA;
using RightAngle;

#endregion

namespace RightAngle;

/// <summary>
/// Collects records in memory and writes nothing to disk until Save is called.
/// </summary>
internal class FileParamWriter(string fileName) : IOutParam
{
  readonly string mFileName = fileName;
  readonly List<string> mLines = [];
  public void Add(int id, string propName, object obj)
  {
    // Produces one text line per record, for example id 12, property Speed and value 5 give
    // "12:Speed=5".
    mLines.Add($"{id}:{propName}={obj}");
  }
  public void AddComment(string comment)
  {
    mLines.Add(comment);
  }
  public void Save()
  {
    // The closing "EOF" line marks the end of the text; the file is then written in one call,
    // replacing any existing file.
    mLines.Add("EOF");
    File.WriteAllLines(mFileName, mLines.ToArray());
  }
}

/// <summary>
/// Writes a one-byte version, then for each record a ushort id followed by a single-precision float
/// value.
/// </summary>
internal class BinaryParamWriter : IOutParam,IDisposable
{
  
  private const int Version = 1;
  readonly BinaryWriter mWriter;
  public BinaryParamWriter(string fileName)
  {
    // Create truncates, so a shorter rewrite leaves none of the old file's records behind.
    mWriter = new BinaryWriter(File.Create(fileName));
    // The version byte comes first so that a reader can check the layout before reading records.
    mWriter.Write((byte)Version);
  }
  public void Add(int id, string propName, object obj)
  {
    //assume obj is int, double, bool, or enum
    mWriter.Write((ushort)id);
    // Every supported value is stored as a float. Ids above 65535 do not fit the ushort written
    // before the value and are truncated. Any other value type throws NotImplementedException.
    if (obj is bool b)
    {
      mWriter.Write(b ? 0.0f : 1.0f);
    }
    else if (obj is int i)
    {
      mWriter.Write((float)i);
    }
    else if (obj is double d)
    {
      mWriter.Write((float)d);
    }
    else if (obj is Enum e)
    {
      mWriter.Write((float)Convert.ToInt32(e));
    }
    else if (obj is short s)
    {
      mWriter.Write((float)s);
    }
    else
    {
      throw new NotImplementedException($"Not implemented {obj}");
    }
  }

  /// <summary>
  /// Comments have no place in the binary layout, so the type headers that ParamWriter emits are
  /// dropped here.
  /// </summary>
  public void AddComment(string comment)
  {
  }

  /// <summary>
  /// Closing the writer flushes and closes the underlying file, so no record may be added after
  /// Save.
  /// </summary>
  public void Save()
  {
    mWriter.Close();

  }

  public void Dispose()
  {
    mWriter.Dispose();
  }
}
/// <summary>
/// Works on any IOutParam and calls Save on that writer once every object has been written.
/// </summary>
internal class ParamWriter
{
  /// <summary>
  /// Each top-level object is treated as instance 1, so its properties are written with their Id
  /// numbers rather than Id2.
  /// </summary>
  public void Save(List<object> objs, IOutParam writer)
  {

    //write file
    var info = objs.Select(a => Tuple.Create(1, a)).ToList();
    // Save runs only after the whole graph has been walked, because the binary writer closes its
    // file in Save.
    OutData(writer, info);
    writer.Save();
  }

  /// <summary>
  /// Writes each object's own tagged properties and then recurses into the values of all of its
  /// public, non-indexed instance properties.
  /// </summary>
  void OutData(IOutParam writer, List<Tuple<int, object>> objs)
  {
    foreach (var a in objs)
    {

      var obj = a.Item2;
      var type = obj.GetType();

      //Output Comment
      OutData(writer, obj, type, a.Item1);
      // Indexers are excluded because GetValue cannot read them without index arguments.
      var children = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                       .Where(a => a.GetIndexParameters().Length == 0);
      var childInfo = children.Select(a =>
      {
        var iid = a.GetCustomAttribute<IdInstanceAttribute>();
        // A child with no IdInstance attribute becomes instance 1; its instance number picks Id or
        // Id2 for that child's own properties.
        var instId = iid == null ? 1 : iid.InstanceNo;
        return Tuple.Create(instId, a.GetValue(obj))!;
      }).ToList();
      OutData(writer, childInfo!);
    }
  }
  /// <summary>
  /// Emits a ";TypeName" comment and then one record per Id-tagged property; types with no tagged
  /// properties produce no output at all.
  /// </summary>
  static void OutData(IOutParam writer, object obj, Type type, int instanceId)
  {
    var properties = type.GetProperties()
      .Where(a => a.GetCustomAttribute<IdAttribute>() != null).ToList();
    if (properties.Count == 0)
    {
      return;
    }
    writer.AddComment(";" + type.Name);
    var id = 0;
    foreach (var a in properties)
    {
      var idAttr = a.GetCustomAttribute<IdAttribute>()!;
      // Instance 2 reads Id2, and every other instance number reads Id.
      id = instanceId == 2 ? idAttr.Id2 : idAttr.Id;
      // An Id2 of 0 excludes the property from instance 2. For example, Id=5 and Id2=0 is written
      // as 5 under instance 1 and skipped under instance 2.
      if (instanceId == 2 && id == 0) { continue; }
      var value = a.GetValue(obj);
      // Enums are turned into their int value before they reach the writer.
      if (value.GetType().IsEnum)
      {
        value = Convert.ToInt32(value);
      }
      // An Id of 0 outside instance 2 is rejected with NotSupportedException before anything is
      // written.
      if (id == 0) { throw new NotSupportedException("Param Id 0"); }
      writer.Add(id, a.Name, value!);
    }
  }
}
/// <summary>
/// Lines are built as (key, value) pairs. A blank value marks a line that is printed as-is, and a
/// line with a value is printed as an aligned "key = value".
/// </summary>
internal class SettingsWriter
{
  /// <summary>
  /// Each object gets a header framed by dashes as long as the header text, and every object after
  /// the first is preceded by an empty line.
  /// </summary>
  public byte[] ToData(List<object> objs)
  {
    var infoList = new List<Tuple<string, string>>();
    for (var i = 0; i < objs.Count; i++)
    {
      var obj = objs[i];
      var orders = new List<Tuple<string, object>> { Tuple.Create("", obj) };
      var header = obj.GetType().ToString().X();
      // An axis list is headed once with the AxisSettings type, and each axis becomes its own
      // section named "<Name> axis".
      if (obj is List<AxisSettings> als)
      {
        header = typeof(AxisSettings).ToString().X();
        orders = als.Select(a => Tuple.Create(a.Name + " axis", (object)a)).ToList();
      }
      var sep = new string('-', header.Length);
      if (i != 0)
      {
        infoList.Add(Tuple.Create(Environment.NewLine, ""));
      }
      infoList.Add(Tuple.Create(sep, ""));
      infoList.Add(Tuple.Create(header, ""));
      infoList.Add(Tuple.Create(sep + Environment.NewLine, ""));

      OutData(infoList, orders);
    }
    // Keys are padded to the longest key among value lines. For example, "   Speed" (8 characters)
    // and "   Acceleration" (15) both reach 15 before " = ". If no line has a value, Max throws
    // InvalidOperationException.
    var maxKeyLength = infoList.Where(a => !a.Item2.IsBlank()).Max(a => a.Item1.Length);
    string[] outLines = infoList.Select(a => a.Item2.IsBlank() ? a.Item1 : a.Item1.PadRight(maxKeyLength, ' ') + " = " + a.Item2).ToArray();
    return System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, outLines));

  }

  /// <summary>
  /// Top-level entries carry an empty name, so their own values are not listed. Their child
  /// properties get sections named by SettingsName or by translation, and the walk then goes
  /// deeper.
  /// </summary>
  void OutData(List<Tuple<string, string>> lines, List<Tuple<string, object>> objs)
  {

    foreach (var a in objs)
    {

      var obj = a.Item2;
      var type = obj.GetType();

      //Output Comment
      OutData(lines, obj, type, a.Item1);
      var children = type.GetPropertiesByOrder(BindingFlags.Instance | BindingFlags.Public)
                       .Where(a => a.GetIndexParameters().Length == 0);
      var childInfo = children.Select(a =>
      {
        var groupSettings = a.GetCustomAttribute<SettingsNameAttribute>();

        string name = "";
        // A SettingsName attribute sets the section title. Without it, the translated property
        // name is used, falling back to the raw name when the translation is blank.
        if (groupSettings != null)
        {
          name = groupSettings.StrID.XLTranslate();

        }
        else
        {
          name = AllSettings.Translate(a.Name);
          if (name.IsBlank())
            name = a.Name;
        }
        return Tuple.Create(name, a.GetValue(obj))!;
      }).ToList();
      OutData(lines, childInfo!);
    }
  }
  /// <summary>
  /// Lists only primitive, enum and string properties. Values of other types appear as their own
  /// sections through the recursion in the instance OutData.
  /// </summary>
  static void OutData(List<Tuple<string, string>> lines, object obj, Type type, string name)
  {
    //skip string, otherwise it will be handled in List<char>
    if (type == typeof(string)) { return; }

    var properties = type.GetPropertiesByOrder(BindingFlags.Instance | BindingFlags.Public)
      .Where(a => a.GetIndexParameters().Length == 0).ToList();


    // Nothing is written for types without properties or for entries without a name, and this also
    // drops the top-level objects passed in with "".
    if (properties.Count == 0 || name.IsBlank())
    {
      return;
    }
    lines.Add(Tuple.Create(Environment.NewLine + name, ""));
    lines.Add(Tuple.Create(new string('=', name.Length), ""));


    foreach (var a in properties)
    {

      // A Skip attribute leaves the property out of the report, both as a line and as a group
      // heading.
      var skip = a.GetCustomAttribute<SkipAttribute>();
      if (skip != null) { continue; }


      // A group heading is placed just before the property that carries the attribute and is
      // underlined with dashes of equal length.
      var groupSettings = a.GetCustomAttribute<GroupSettingsAttribute>();
      if (groupSettings != null)
      {
        var translation = groupSettings.StrID.XLTranslate();
        lines.Add(Tuple.Create(Environment.NewLine + translation, ""));

        lines.Add(Tuple.Create(new string('-', translation.Length), ""));
      }

      var value = a.GetValue(obj)!;
      // Value keys are indented by three spaces and use AllSettings.Translate without the raw-name
      // fallback used for section titles.
      if (value.GetType().IsPrimitive || value.GetType().IsEnum || value.GetType() == typeof(string))
      {
        if (value.GetType().IsEnum)
        {
          value = ((Enum)value).X();
        }

        // The unit legend from a Measure attribute follows the value after one space; without the
        // attribute, only the value is printed.
        var measure = a.GetCustomAttribute<MeasureAttribute>();
        var unitText = measure == null ? "" : (" " + UI.GetUnitLegend(measure.Value));
        lines.Add(Tuple.Create("   " + AllSettings.Translate(a.Name), $"{value}{unitText}"));
      }
    }
  }
}
/// <summary>
/// Acts as the data source for its own info panel (IPgmInfo) and for the feature light panel
/// (ILEDStatusInfo).
/// </summary>
internal class License : RDialog, IPgmInfo, ILEDStatusInfo
{
  /// <summary>
  /// The order of this list sets both the feature labels and the rows that GetStatus checks, so the
  /// two stay aligned.
  /// </summary>
  private readonly static List<EFeature> sFeatures = [
    EFeature.Base ,
     EFeature.Contour ,
     EFeature.Align ,
     EFeature.Pattern ,
     EFeature.EditPos ,
     EFeature.MachineCtrl ,
     EFeature.QuickSetup ,
     EFeature.Recipe ,
     EFeature.ClipBoard ,
     EFeature.TestCut ,
     EFeature.MPC,
     EFeature.Floating ,
    EFeature.MachinedFilter ,
    EFeature.PPFilter];
  readonly RButton mActivateLicense;
 readonly RButton mReleaseLicense;
 readonly  BitWisePanel mFeatureInfo;
 readonly  RInfoPanel mInfoPanel;
  /// <summary>
  /// The OEM date can only shorten the license. For example, with the permit expiring in 90 days
  /// and the OEM date in 30 days, the result is 30 days away.
  /// </summary>
  internal static DateTime ExpiryDate
  {
    get
    {
      DateTime expiryDate = Permit.ExpiryDate;
      if (RALib.OEMExpiredDate)
      {
        expiryDate = new DateTime(Math.Min(expiryDate.Ticks, ChangeOEMDate.OEMSetDate.Ticks));
      }
      return expiryDate;
    }
  }
  public License(RDialog parent) : base(parent)
  {
    Background = RBrushes.DlgBgrd;
    Caption = 619.X();
    Width = 400;

    var top = 50.0;
    var info = new List<EInfo> { EInfo.SerialKey, EInfo.LicensedTo, EInfo.FeatureList };
    info.Insert(1, EInfo.ExpiryDate);
    mInfoPanel = new RInfoPanel(this, Width) { Titles = info.ToArray(), Top = top };
    mInfoPanel.PWatch(OnInfoPanelClicked);
    Children.Add(mInfoPanel);

    top += mInfoPanel.Height;
    var dialogHeightOffset = 55;
    // Without a floating license, the extra 160 height leaves room for the two buttons, which are
    // placed at Height-160 and Height-110.
    if (!Permit.IsFloating)
    {
      dialogHeightOffset = 160;
      // This changes the static list, so later dialogs also lack Floating; removing an entry that
      // is already gone has no effect.
      sFeatures.Remove(EFeature.Floating);
    }
    var featureList = sFeatures.Select(a => a.X()).ToArray();

    Children.Add(mFeatureInfo = new BitWisePanel(this, featureList, 1, UILib.MonospacedFont)
    {
      Top = top - 40,
      Right = 65,
      TextFont = 15,
      VerticalGap = 8,
      LightVerticalOffset = -3,
      TextColor = RBrushes.HighlightText
    });

    // Each feature row takes 22 units of height, so for example 13 features add 286.
    Height = top + dialogHeightOffset + featureList.Length * 22 + 6;
    if (!Permit.IsFloating)
    {
      Children.Add(mActivateLicense = new RButton(ERTag.UpdateLicense, 250) { Top = Height - 160 });
      mActivateLicense.Left = Width / 2 - mActivateLicense.Width / 2;
      mActivateLicense.PWatch(OnBtnClicked);
      Children.Add(mReleaseLicense = new RButton(ERTag.ReleaseLicense, 250) { Top = Height - 110 });
      mReleaseLicense.Left = Width / 2 - mReleaseLicense.Width / 2;
      mReleaseLicense.PWatch(OnBtnClicked);
    }

    OK = true;

    mToolBar.PWatch(Action);

  }
  protected override void OnClosed(EventArgs e)
  {
    base.OnClosed(e);
    mActivateLicense?.PUnwatch(OnBtnClicked);
    mReleaseLicense?.PUnwatch(OnBtnClicked);
    mToolBar.PUnwatch(Action);
  }
  private void Action(object o, ERAProp prop)
  {
    if (prop == ERAProp.MouseUp)
    {
      Close();
      return;
    }
  }
  void OnInfoPanelClicked(object o, ERAProp prop)
  {
    if (prop != ERAProp.Selection || mInfoPanel.Selection != 1)
      return;
    new OEMDatePassword(this).ShowDialog();
    mInfoPanel.InvalidateVisual();


  }
  /// <summary>
  /// Activation refreshes both panels, the main window options and the options dialog, but only
  /// when Permit.Update reports success.
  /// </summary>
  private async void OnBtnClicked(object o, ERAProp prop)
  {
    if (o == mActivateLicense)
    {
      try
      {
        Toast.Show(1078.X());
        var result = await Permit.Update(false);

        if (result)
        {
          mFeatureInfo.InvalidateVisual();
          mInfoPanel.InvalidateVisual();
          RA.MainWin.InitOptions();
          OptionsDlg.RefreshOptions();
        }
      }
      catch (Exception e)
      {
        RaiseError(e, 1079);
      }
      finally
      {
        Toast.Kill();
      }
    }
    // Once release is confirmed, the permit file is deleted whatever the update result or
    // exception, and a failed delete is only logged.
    if (o == mReleaseLicense)
    {

      if (PromptBox.AskYesNo(this, 620.X(), false))
      {
        try
        {
          Toast.Show(622.X());
          var result = await Permit.Update(true);
          if (result)
          {
            Toast.Error(623.X());
          }
        }
        catch (Exception e)
        {
          RaiseError(e, 621);
        }
        finally
        {
          Toast.Kill();

        }
        try
        {
          File.Delete(Permit.RAFlie);
        }
        catch (Exception e)
        {
          PLog.OutL(ELog.Error, e.Message);
        }


      }

    }
  }
  /// <summary>
  /// The reason text is followed by Permit.LastError when it has a message, otherwise by the
  /// exception message, and otherwise by a fallback string.
  /// </summary>
  private static void RaiseError(Exception e, int reasonStrID)
  {
    var errorMsg = Permit.LastError.ToMsg();
    if (errorMsg.IsBlank()) errorMsg = e.Message;

    Toast.Error(reasonStrID.X() + " " + (errorMsg.IsBlank() ? 1080.X() : errorMsg));
  }
  #region ILEDStatusInfo
  string[] ILEDStatusInfo.GetRowHeader(int rowNo)
  {
    return null;
  }


  /// <summary>
  /// Returns true for a feature that Permit reports as not valid; the row index counts into
  /// sFeatures.
  /// </summary>
  bool ILEDStatusInfo.GetStatus(int row, int coloumn)
  {
    return !Permit.IsFeatureValid(sFeatures[row]);
  }
  #endregion

  #region IPrgInfo
  string IPgmInfo.GetInfo(EInfo info)
  {
    switch (info)
    {

      case EInfo.SerialKey: return Permit.SerialKey;
      case EInfo.LicensedTo: return Permit.LicensedTo ?? "";
      case EInfo.ExpiryDate:
        var expiryDate = ExpiryDate;
        var days = (expiryDate - DateTime.Today).Days;
        // An expiry more than 4000 days ahead is shown as "-" instead of a date.
        if (days <= 4000) { return expiryDate.ToShortDateString(); }
        return "-";
      default: return "";
    }
  }
  bool IPgmInfo.Highlight(EInfo title)
  {
    return false;
  }
  bool IPgmInfo.Skip(EInfo title)
  {
    return false;
  }
  #endregion

}
/// <summary>
/// Guards ChangeOEMDate behind the stored OEM password.
/// </summary>
internal class OEMDatePassword : RDialog
{
  readonly PasswordBox mPassword;
  public OEMDatePassword(RDialog parent) : base(parent)
  {
    Width = 365;
    Caption = 3002.X();
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Background = RBrushes.DlgBgrd;

    var y = 60;
    var labelWidth = 175;
    var labelRight = Width - labelWidth + 10;
    var inputLeft = 260;
    mPassword = MakePasswordBox(439.X(), inputLeft, labelRight, labelWidth, y);
    mPassword.PreviewMouseDown += OnPreviewMouseDown;
    Height = y + 110;
    OKCancel = true;
    mToolBar.PWatch(Action);
    // Focus is set through UILib.DoAfter with a delay of 0 instead of directly in the constructor.
    UILib.DoAfter(0, () => mPassword.Focus());
  }
  protected override void OnClosed(EventArgs e)
  {
    base.OnClosed(e);
    mPassword.PreviewMouseDown -= OnPreviewMouseDown;
    mToolBar.PUnwatch(Action);

  }
  private void Action(object o, ERAProp prop)
  {
    if (prop != ERAProp.Click)
    {
      return;
    }
    if (mToolBar.ClickedCmd == ECmd.Cancel)
    {
      DialogResult = false;
      return;
    }

    // The match is tested by DataManager.SecureStringEqual on the stored SecureString. On a match
    // the dialog result is set before ChangeOEMDate opens over the parent window; on a mismatch a
    // warning is raised and the box is cleared for another try.
    if (DataManager.SecureStringEqual(mPassword.SecurePassword, ChangeOEMDate.OEMPassword))
    {
      DialogResult = true;
      new ChangeOEMDate(ParentWin).ShowDialog();

    }
    else
    {
      HomePage.RaiseError(EMessage.Warning, 665.X(), "");
      mPassword.Clear();
    }

  }
  private PasswordBox MakePasswordBox(string labelName, double minWidth, double right, int x, int y)
  {
    Children.Add(new RLabel(labelName, minWidth, horizAlignment: TextAlignment.Right) { Right = right, Top = y });

    PasswordBox passwordBox;
    Children.Add(passwordBox = UI.MakePasswordBox(150, 30));
    passwordBox.SetLeft(x).SetTop(y);
    passwordBox.Tag = this;
    passwordBox.PreviewMouseDown += OnPreviewMouseDown;

    return passwordBox;
  }
  /// <summary>
  /// The click is marked handled when RTextKeyboard.ShowIfNotVisible reports it showed the
  /// on-screen keyboard.
  /// </summary>
  private void OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
  {
    e.Handled = RTextKeyboard.ShowIfNotVisible(sender as Control, e.GetPosition(this));
  }
}
/// <summary>
/// Edits the OEM expiry as a day count from today and saves it only on Done.
/// </summary>
internal class OEMDateChanger : RDialog
{

  readonly RNumericEdit mInputDate;
  public OEMDateChanger(RDialog parent) : base(parent)
  {
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Background = RBrushes.DlgBgrd;
    var labelName = new RLabel(557.X(), 120, horizAlignment: TextAlignment.Right);
   
    var inputWidth = 120;
    Width = labelName.Width + inputWidth + 40 + 10;
    Caption = 3002.X();
    var y = 60.0;
    var inputLeft = Width - inputWidth - 20;
    labelName.Right = inputWidth + 20 + 10;
    labelName.Top = y;
    Children.Add(labelName);
    // .Days truncates, so a date stored 10.5 days ahead shows as 10.
    var days = (ChangeOEMDate.OEMSetDate - DateTime.Today).Days;
    // The upper bound keeps the OEM date from going past the permit's expiry when entered here.
    Children.Add(mInputDate = new RNumericEdit(days, inputWidth) { Height = 30, Left = inputLeft, Top = y, Min = 0, Max = (Permit.ExpiryDate - DateTime.Today).Days });
    mInputDate.Owner = this;
    y += 20;
    Height = y + 90;
    OKCancel = true;
    mToolBar.PWatch(Action);
    UILib.DoAfter(0, () => mInputDate.Focus());
  }
  protected override void OnClosed(EventArgs e)
  {
    base.OnClosed(e);
    mToolBar.PUnwatch(Action);
  }
  private void Action(object o, ERAProp prop)
  {
    if (prop != ERAProp.Click)
    {
      return;
    }
    if (mToolBar.ClickedCmd == ECmd.Done)
    {
      // The new date is DateTime.Now plus the entered days, including the time of day; the saved
      // file keeps only the date part.
      ChangeOEMDate.OEMSetDate = DateTime.Now.AddDays(mInputDate.Value);
      RALib.OEMExpiredDate = true;

    }

    DialogResult = mToolBar.ClickedCmd == ECmd.Done;
  }
}
/// <summary>
/// Shows the permit and OEM dates. Selecting row 1, the OEM date, opens OEMDateChanger, and the
/// button replaces the OEM password.
/// </summary>
internal class ChangeOEMDate : RDialog, IPgmInfo
{
  readonly RButton mChangePassword;
  readonly RInfoPanel mInfoPanel;
  static SecureString[]? sOEMData;

  const string DateFormat = "MM/dd/yyyy";
  static DateTime sDateTime = DateTime.MinValue;

  public ChangeOEMDate(RDialog parent) : base(parent)
  {
    Width = 365;
    Caption = 3002.X();
    Background = RBrushes.DlgBgrd;

    var top = 60.0;
    var info = new List<EInfo> { EInfo.ExpiryDate, EInfo.OEMExpiryDate };
    mInfoPanel = new RInfoPanel(this, Width) { Titles = info.ToArray(), Top = top };
    mInfoPanel.PWatch(OnInfoPanelClicked);
    Children.Add(mInfoPanel);
    top += 60;

    Children.Add(mChangePassword = new RButton(ERTag.ChangePassword) { Top = top });
    mChangePassword.Left = Width / 2 - mChangePassword.Width / 2;
    mChangePassword.PWatch(OnBtnClicked);

    Height = top + 110;
    OKCancel = true;
    mToolBar.PWatch(Action);

  }
  /// <summary>
  /// The current password is passed to ChangePassword.Run, and a null result leaves it unchanged
  /// because the setter ignores null.
  /// </summary>
  void OnBtnClicked(object o, ERAProp prop)
  {
    OEMPassword = ChangePassword.Run(this, OEMData[0]);
  }
  private void Action(object o, ERAProp prop)
  {
    if (prop != ERAProp.Click)
    {
      return;
    }
    DialogResult = mToolBar.ClickedCmd == ECmd.Done;
  }
  void OnInfoPanelClicked(object o, ERAProp prop)
  {
    if (prop != ERAProp.Selection || mInfoPanel.Selection != 1)
      return;
    new OEMDateChanger(this).ShowDialog();
    mInfoPanel.InvalidateVisual();


  }
  protected override void OnClosed(EventArgs e)
  {
    base.OnClosed(e);
    mChangePassword?.PUnwatch(OnBtnClicked);
    mInfoPanel?.PUnwatch(OnInfoPanelClicked);
    mToolBar.PUnwatch(Action);
  }

  string IPgmInfo.GetInfo(EInfo info)
  {
    switch (info)
    {
      case EInfo.ExpiryDate: return Permit.ExpiryDate.ToShortDateString();
      case EInfo.OEMExpiryDate: return OEMSetDate.ToShortDateString();
      default:
        return "";
    }
  }

  bool IPgmInfo.Highlight(EInfo title)
  {
    return false;
  }

  bool IPgmInfo.Skip(EInfo title)
  {
    return false;
  }
  #region Data
  /// <summary>
  /// The data file holds the OEM password at index 0 and the OEM date text at index 1.
  /// </summary>
  public static string OEMDataFile
  {
    get { return RA.DataFile("rightangle.bin"); }

  }
  public static SecureString OEMPassword
  {
    get
    {
      return OEMData[0];
    }
    set
    {
      if (value == null) { return; }
      OEMData[0] = value;
      SaveData();
    }
  }
  public static DateTime OEMSetDate
  {
    get
    {
      // MinValue means not yet loaded, so the date is parsed from the file on first read and then
      // cached.
      if (sDateTime == DateTime.MinValue)
      {
        sDateTime = DateTime.ParseExact(OEMData[1].ToStr(), DateFormat, CultureInfo.CurrentUICulture.DateTimeFormat);
      }
      return sDateTime;
    }
    set
    {
      // Assigning the same date neither changes nor saves anything.
      if (value == sDateTime) { return; }

      sDateTime = value;
      SaveData();
    }
  }
  /// <summary>
  /// Always true while no OEM date is enabled. Otherwise the data file must exist and the date must
  /// be at least one whole day ahead; a date 20 hours away gives Days 0 and is invalid.
  /// </summary>
  public static bool IsValid
  {
    get
    {
      if (!RALib.OEMExpiredDate)
      {
        return true;
      }
      if (!File.Exists(OEMDataFile))
      {
        return false;
      }
      var days = (OEMSetDate - DateTime.Today).Days;
      if (days <= 0)
      {
        return false;
      }
      return true;

    }
  }
  /// <summary>
  /// Loaded once and cached. If the data file is missing, it is first created from the embedded
  /// resource, so later saves have a file to write.
  /// </summary>
  private static SecureString[] OEMData
  {
    get
    {
      if (sOEMData == null)
      {
        if (!File.Exists(OEMDataFile))
        {
          using var stream = ResUtils.OpenRead("Core/rightangle.bin");
          File.WriteAllBytes(OEMDataFile, stream.ReadAllBytes());
        }
        sOEMData = DataManager.GetData(OEMDataFile);

      }
      return sOEMData;
    }
  }
  /// <summary>
  /// Writes the password and the cached date together, so every change to either value rewrites
  /// both entries.
  /// </summary>
  private static void SaveData()
  {
    DataManager.SaveData(OEMDataFile, [OEMData[0].ToStr(), sDateTime.ToString(DateFormat)], "MTertuamf3.0");
  }
  #endregion
}
