using Flux.API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace RightAngle;


/// <summary>
/// Holds the tool and material choices for one bend job. Tools are kept by Guid and by name, and
/// the tool objects are resolved lazily from the library, so a settings object can be loaded before
/// the library holds every tool.
/// </summary>
public class MatlSettings
  {
  [NonSerialized] private BendMaterial mMaterial;
  public const string DefaultMatlName = "Steel";
  private string mMatlName;
  private double mExtrudeLength = 400;
  private double mThickness = 1;
  private bool mUseSetupMounted;
  private EToolHint mDieHint = EToolHint.Use;
  private EToolHint mPunchHint = EToolHint.Auto;
  private EToolHint mPunchHolderHint;
  private EToolHint mDieHolderHint;
  private EDeduction mDeductType;
  private bool _retainBendRadiusAndDeduct;
  private bool mFlipDie;
  private bool mFlipPunch;
  private bool mFlipDieHolder;
  private bool mFlipPunchHolder;
  private double mCustomDeduct = double.NaN;

  /// <summary>
  /// The material is looked up at once. BendMaterial.Get falls back to the first material when the
  /// name matches nothing.
  /// </summary>
  public MatlSettings(string name)
    {
    mMaterial = BendMaterial.Get(name);
    mMatlName = name;
    }

  /// <summary>
  /// Used only by Get, which fills every field from the key/value data.
  /// </summary>
  private MatlSettings()
    {
    }

  #region [DO NOT REMOVE USED BY OTHER APPS]
  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public double ExtrudeLength { get => mExtrudeLength; set => mExtrudeLength = value; }  

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public BendMaterial Material
    {
    get
      {
      // A cached material is cleared on load, so here it is re-resolved from the stored name.
      if (mMaterial == null)
        mMaterial = BendMaterial.Get(mMatlName);
      return mMaterial;
      }
    set
      {
      mMaterial = value;
      // Setting null throws here, because value.Name is read after the assignment.
      mMatlName = value.Name;
      }
    }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public double Thickness { get => mThickness; set => mThickness = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool UseSetupMounted { get => mUseSetupMounted; set => mUseSetupMounted = value; }  

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public double LowerToolHeight => (SelectedDie ?? Die).Height + (DieHolder == null || DieHolderHint == EToolHint.None || DieHolderHint == EToolHint.ForceNone ? 0 : DieHolder.Height);

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public BDie Die
    {
    get
      {
      // If the stored Guid is not in the library, this falls back first to a die suited to the
      // current thickness and then to the library default. So Die is not null whenever the library
      // has a default die.
      if (_Die == null)
        {
        BDie wdie = TLibrary.It.FindTool(mDieGuid) as BDie;
        if (wdie == null)
          {
          wdie = GetSuitableDie(null, mThickness);
          if (wdie == null)
            wdie = TLibrary.It.DefaultDie;
          }
        _Die = wdie;
        }
      return _Die;
      }
    set
      {
      // _SelectedDie is set as well, so SelectedDie reports this die and not the stale Guid
      // lookup.
      _Die = value;
      // A null die stores an empty Guid, so the next read of Die falls back to a suitable or
      // default die.
      mDieGuid = value?.Guid ?? new ();
      _SelectedDie = value;
      mDieName = value?.Name;
      }
    } //Die

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public string SelectedDieName => mDieName;

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public BDie SelectedDie
    {
    get
      {
      // Unlike Die, this has no fallback. It stays null when the saved Guid is not in the library,
      // and ValidateAndChangeToolData relies on that to spot a missing die.
      if (_SelectedDie == null)
        _SelectedDie = TLibrary.It.FindTool(mDieGuid) as BDie;
      return _SelectedDie;
      }
    }

  private Flux.API.BDie _Die;
  private Guid mDieGuid;
  private string mDieName;
  private BDie _SelectedDie;
  private BPunch _Punch;
  private Guid mPunchGuid;
  private string mPunchName;
  private BPunch _SelectedPunch;
  private BAdapter _PunchHolder;
  private Guid mPunchHolderGuid;
  private string mPunchHolderName;
  private BAdapter _DieHolder;
  private Guid mDieHolderGuid;
  private string mDieHolderName;


  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public BPunch Punch
    {
    get
      {
      // The punch has no thickness-based choice and falls straight back to the library default
      // punch.
      if (_Punch == null)
        {
        BPunch punch = TLibrary.It.FindTool(mPunchGuid) as BPunch;
        if (punch == null)
          punch = TLibrary.It.DefaultPunch;
        _Punch = punch;
        }
      return _Punch;
      }
    set
      {
      _Punch = value;
      mPunchGuid = value?.Guid ?? new ();
      _SelectedPunch = value;
      mPunchName = value?.Name;
      }
    }


  public string SelectedPunchName => mPunchName;
  /// <summary>
  /// This is null when the saved punch Guid is missing from the library, and validation checks for
  /// that.
  /// </summary>
  public BPunch SelectedPunch => _SelectedPunch ?? (_SelectedPunch = TLibrary.It.FindTool(mPunchGuid) as BPunch); 

  public BAdapter PunchHolder
    {
    // With no holder stored, the Guid is empty and this stays null, so a later lookup is tried on
    // every read.
    get => _PunchHolder ??= TLibrary.It.FindTool(mPunchHolderGuid) as BAdapter;
    set
      {
      _PunchHolder = value;
      mPunchHolderGuid = _PunchHolder?.Guid ?? Guid.Empty;
      mPunchHolderName = value?.Name;
      }
    }

  public void SetPunchHolderWithHint(BAdapter punchHolder)
    {
    // Choosing a holder explicitly also sets the hint to Use, so IsPunchHolderUsed becomes true.
    PunchHolder = punchHolder;
    PunchHolderHint = EToolHint.Use;
    }
  public string SelectedPunchHolderName => mPunchHolderName;

  public BAdapter DieHolder
    {
    get => _DieHolder ??= TLibrary.It.FindTool(mDieHolderGuid) as BAdapter;
    set
      {
      _DieHolder = value;
      mDieHolderGuid = _DieHolder?.Guid ?? Guid.Empty;
      mDieHolderName = value?.Name;
      }
    }
  public void SetDieHolderWithHint(BAdapter dieholder)
    {
    DieHolder = dieholder;
    DieHolderHint = EToolHint.Use;
    }

  public string SelectedDieHolderName => mDieHolderName;
  public EToolHint DieHint { get => mDieHint; set => mDieHint = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public EToolHint PunchHint
    {
    get => mPunchHint;
    set => mPunchHint = value;
    }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public EToolHint PunchHolderHint { get => mPunchHolderHint; set => mPunchHolderHint = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public EToolHint DieHolderHint { get => mDieHolderHint; set => mDieHolderHint = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public EDeduction DeductType { get => mDeductType; set => mDeductType = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool RetainBendRadiusAndDeduct { get => _retainBendRadiusAndDeduct; set => _retainBendRadiusAndDeduct = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool FlipDie { get => mFlipDie; set => mFlipDie = value;  }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool FlipPunch { get => mFlipPunch; set => mFlipPunch = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool FlipDieHolder { get => mFlipDieHolder; set => mFlipDieHolder = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool FlipPunchHolder { get => mFlipPunchHolder; set => mFlipPunchHolder = value; }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public double GetBendRadius(double angle)
    {
    // In TBS mode the radius comes from the air-bend staples computed for the extrude length, not
    // from the V width.
    if (Parameters.UseTBS)
      return RA.GetAirBendStaples(this, angle, ExtrudeLength).ActualRadius;

    double w = Die.VWidth;
    // The radius is the die V width divided by the material's V/R ratio. For example, a 12 mm V
    // with ratio 6 gives 2 mm.
    double rad = w / Material.VRratio;
    // A chosen punch can only enlarge the radius; an Auto punch is ignored. For example, with a 2
    // mm V-based radius and a 3 mm punch, the result is 3.
    if (PunchHint != EToolHint.Auto && Punch != null)
      rad = Math.Max(rad, Punch.Radius);
    return rad;
    }

    /// <summary>
    /// [DO NOT REMOVE USED BY OTHER APPS]
    /// </summary>
  public double CustomDeduct { get => mCustomDeduct; set => mCustomDeduct = value;  }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool IsDieHolderUsed => (DieHolderHint == EToolHint.ForceUse || DieHolderHint == EToolHint.Use) && DieHolder != null;

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public bool IsPunchHolderUsed => (PunchHolderHint == EToolHint.ForceUse || PunchHolderHint == EToolHint.Use) && PunchHolder != null;

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public static MatlSettings Get(Dictionary<string, string> data, MatlSettings settings = null)
    {
    // Passing existing settings overwrites them in place, and null data leaves them as they are.
    MatlSettings ms = settings ?? new MatlSettings();
    if (data == null)
      return ms;

    // Some sensible default for about anything
    ms.mExtrudeLength = data.Get("ExtrudeLength", s => ToD(s), 500.0);
    ms.mThickness = data.Get("Thickness", s => ToD(s), 2.0);
    ms.mMatlName = data.Get("Material", a => a, DefaultMatlName);
    // Clearing the cached tool objects makes every lazy getter re-resolve from the newly loaded
    // Guids.
    ms.mMaterial = null; // Get the material from name rather than default
    ms.mPunchGuid = data.Get("Punch", e => ToGuid(e), TLibrary.It.DefaultPunch.Guid);
    ms._Punch = null;
    ms._SelectedPunch = null;
    ms.mDieGuid = data.Get("Die", e => ToGuid(e), TLibrary.It.DefaultDie.Guid);
    ms._Die = null;
    ms._SelectedDie = null;
    // Holder keys default to an empty Guid, meaning no holder.
    ms.mPunchHolderGuid = data.Get("PunchHolder", e => ToGuid(e), new Guid());
    ms._PunchHolder = null;
    ms.mDieHolderGuid = data.Get("DieHolder", e => ToGuid(e), new Guid());
    ms._DieHolder = null;

    ms.mPunchHint = data.Get("PunchHint", e => ToHint(e), EToolHint.Auto);
    ms.mDieHint = data.Get("DieHint", e => ToHint(e), EToolHint.Use);
    ms.mPunchHolderHint = data.Get("PunchHolderHint", e => ToHint(e), EToolHint.None);
    ms.mDieHolderHint = data.Get("DieHolderHint", e => ToHint(e), EToolHint.None);

    ms.mCustomDeduct = data.Get("CustomDeduct", e => ToD(e), double.NaN);
    ms.mDeductType = data.Get("DeductType", s => s.ToEnum<EDeduction>(), EDeduction.KFactor);

    // These local functions are declared after their first use, which C# allows for local
    // functions. Parse failures throw unless data.Get handles them.
    double ToD (string s) => s.ToDouble();
    bool ToB (string s) => bool.Parse (s);
    Guid ToGuid (string s) => new Guid (s);
    EToolHint ToHint (string s) => s.ToEnum<EToolHint> ();

    ms.mUseSetupMounted = data.Get ("UseSetupMounted", e => ToB(e), false);

    ms.mFlipDie = data.Get ("FlipDie", e => ToB(e), false);
    ms.mFlipPunch = data.Get ("FlipPunch", e => ToB(e), false);
    ms.mFlipDieHolder = data.Get ("FlipDieHolder", e => ToB(e), false);
    ms.mFlipPunchHolder = data.Get ("FlipPunchHolder", e => ToB(e), false);

    // Names are kept so validation can find a tool by name when its Guid no longer exists.
    ms.mPunchName = data.SafeGet ("SelectedPunchName");
    ms.mDieName = data.SafeGet ("SelectedDieName");
    ms.mPunchHolderName = data.SafeGet ("SelectedPunchHolderName");
    ms.mDieHolderName = data.SafeGet ("SelectedDieHolderName");

    return ms;
    }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public void SaveTo (Dictionary<string, string> data)
    {
    // The keys must match those read in Get, or a round trip loses the values.
    data["ExtrudeLength"] = mExtrudeLength.ToS();
    data["Thickness"] = mThickness.ToS();
    data["Material"] = mMatlName;
    data["Punch"] = mPunchGuid.ToString();
    data["Die"] = mDieGuid.ToString();
    data["PunchHolder"] = mPunchHolderGuid.ToString();
    data["DieHolder"] = mDieHolderGuid.ToString();
    data["PunchHint"] = mPunchHint.ToString();
    data["DieHint"] = mDieHint.ToString();
    data["PunchHolderHint"] = mPunchHolderHint.ToString();
    data["DieHolderHint"] = mDieHolderHint.ToString();
    data["CustomDeduct"] = mCustomDeduct.ToS();
    data["DeductType"] = mDeductType.ToString();
    data["UseSetupMounted"] = mUseSetupMounted.ToString();
    data["FlipPunch"] = mFlipPunch.ToString();
    data["FlipDie"] = mFlipDie.ToString();
    data["FlipPunchHolder"] = mFlipPunchHolder.ToString();
    data["FlipDieHolder"] = mFlipDieHolder.ToString();
    data["SelectedPunchName"] = mPunchName;
    data["SelectedDieName"] = mDieName;
    data["SelectedPunchHolderName"] = mPunchHolderName;
    data["SelectedDieHolderName"] = mDieHolderName;
    }

  // Extrude length is used for the TBS die.

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public double GetDeduction(double angle)
    {
    // TBS overrides only the K-factor mode. Custom and table deductions still use the formulas
    // below.
    if (Parameters.UseTBS && DeductType == EDeduction.KFactor)
      return RA.GetAirBendStaples(this, angle, ExtrudeLength).Deduction;

    // The angle is in radians, and the deduction uses its supplement. For example, a 90° bend
    // (π/2) gives a supplement of π/2.
    double supplement = Math.PI - angle;
    double radius = GetBendRadius(angle);
    double k = Material.GetKFactor(mThickness, radius);
    switch (DeductType)
      {
      case EDeduction.Custom:
        // In Custom mode, the K-factor is back-solved from the user's deduction so the result
        // reproduces it.
        k = Geo.GetKFactor(radius, supplement, mThickness, CustomDeduct);
        break;
      case EDeduction.BDTable:
        double d = BDEntry.GetDeduction(this);
        // A table hit is returned as is. A miss (NaN) falls through to the material K-factor.
        if (!d.IsNaN())
          return d;
        break;
      }

    return Geo.GetBendDeduction(radius, supplement, mThickness, k);
    }
  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public double GetKFactor(double angle)
    {
    double radius = GetBendRadius(angle);
    switch (mDeductType)
      {
      // K is derived at a fixed 90° (π/2) here, whatever angle is passed; the angle only affects
      // the radius.
      case EDeduction.Custom: return Flux.Geo.GetKFactor(radius, Math.PI / 2, mThickness, CustomDeduct);
      case EDeduction.BDTable:
        {
        double d = BDEntry.GetDeduction(this);
        if (d.IsNaN())
          return Material.GetKFactor(mThickness, radius);
        return Flux.Geo.GetKFactor(radius, Math.PI / 2, mThickness, d);
        }
      case EDeduction.KFactor:
        return Material.GetKFactor(mThickness, radius);
      default:
        return Material.GetKFactor(mThickness, radius);
      }
    }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public string ValidateAndChangeToolData(bool change)
    {
    // Returns one message line per tool that is missing. The change argument chooses between only
    // reporting and actually replacing the tool.
    StringBuilder sb = new StringBuilder();

    if (SelectedPunch == null)
      {
      // Inventory tools are searched by name first, then the whole library, and last the default
      // punch.
      BPunch p = TLibrary.It.InventoryTools.OfType<BPunch>().FirstOrDefault(a => a.ExactNameMatch(SelectedPunchName));
      if (p == null)
        p = TLibrary.It.Tools.OfType<BPunch>().FirstOrDefault(a => a.ExactNameMatch(SelectedPunchName));
      bool found = p != null;
      if (p == null)
        p = TLibrary.It.DefaultPunch;
      // The message tag tells whether a same-named tool was found or a substitute was used.
      var idx = change ? (found ? ERTag.ValidationFoundPunch : ERTag.ValidationChangedPunch) : ERTag.ValidationPunchWillBeChanged;
      sb.AppendLine(string.Format(idx.X(), SelectedPunchName, p.Name));
      if (change)
        Punch = p;
      }

    if (SelectedDie == null)
      {
      // Dies for the exact thickness are searched first, then dies for any suitable thickness. If
      // no name matches, the first exact-thickness die is used, then the library default.
      List<BDie> sdies = TLibrary.It.GetSuitableDies(Thickness, exactThickness: true); //Check what's supposed to be in stock
      BDie d = sdies.FirstOrDefault(a => a.ExactNameMatch(SelectedDieName));
      if (d == null) // Look for thicker thickness match
        d = TLibrary.It.GetSuitableDies(Thickness, exactThickness: false).FirstOrDefault(a => a.ExactNameMatch(SelectedDieName));
      bool found = d != null;
      if (d == null)
        d = sdies.FirstOrDefault();
      if (d == null)
        d = TLibrary.It.DefaultDie;
      var idx = change ? (found ? ERTag.ValidationFoundDie : ERTag.ValidationChangedDie) : ERTag.ValidationDieWillBeChanged;
      sb.AppendLine(string.Format(idx.X(), SelectedDieName, d.Name));
      if (change)
        Die = d;
      }

    // A holder that is asked for but not found in the library is dropped by setting its hint to
    // None.
    if (PunchHolderHint == EToolHint.Use || PunchHolderHint == EToolHint.ForceUse)
      if (PunchHolder == null)
        {
        if (change)
          PunchHolderHint = EToolHint.None;
        sb.AppendLine (string.Format (change ? ERTag.ValidationChangedPunchHolder.X () : ERTag.ValidationPunchHolderWillBeChanged.X (), SelectedPunchHolderName, ((Enum)ERTag.NoTool).X()));
        }

    if (DieHolderHint == EToolHint.Use || DieHolderHint == EToolHint.ForceUse)
      if (DieHolder == null)
        {
        if (change)
          DieHolderHint = EToolHint.None;
        sb.AppendLine (string.Format (change ? ERTag.ValidationChangedDieHolder.X () : ERTag.ValidationDieHolderWillBeChanged.X (), SelectedDieHolderName, ((Enum)ERTag.NoTool).X()));
        }

    if (change)
      {
      // After a change, the punch is pinned to Use and Auto holder hints become None, so later
      // loads do not pick tools again on their own.
      if (PunchHint != EToolHint.Use && PunchHint != EToolHint.ForceUse)
        PunchHint = EToolHint.Use;
      if (PunchHolderHint == EToolHint.Auto)
        PunchHolderHint = EToolHint.None;
      if (DieHolderHint == EToolHint.Auto)
        DieHolderHint = EToolHint.None;
      }

    return sb.ToString();
    }

  internal void PopulateToolFrom(BendMount[] mounts)
    {
    if (mounts == null)
      return;
    // Each mount sets the tool and then its flip flag. If several mounts share a kind, the last
    // one wins.
    foreach (var mount in mounts)
      {
      switch (mount.Tool)
        {
        case BDie die: Die = die; break;
        case BPunch punch: Punch = punch; break;
        case BAdapter holder:
        // Adapters are split by IsUpper: upper adapters are punch holders and lower ones are die
        // holders.
        if (holder.IsUpper) // Only one each.
          SetPunchHolderWithHint (holder);
        else
          {var dieholder = holder;
          if (!dieholder.IsUpper)
            SetDieHolderWithHint(dieholder);
          }
        break;
        }

      switch (mount.Tool)
        {
        case BDie die: FlipDie = mount.IsFlipped; break;
        case BPunch punch: FlipPunch = mount.IsFlipped; break;
        case BAdapter holder:
        if (holder.IsUpper) // Only one each.
          FlipPunchHolder = mount.IsFlipped;
        else
          {var dieholder = holder;
          if (!dieholder.IsUpper)
            FlipDieHolder = mount.IsFlipped;
          }
        break;
        }
      }

    // If either the punch or die holders weren't on the setup, we need to override the 'hints'. Otherwise once the user enters the Tool Selection panel
    // the HolderHint will use the DataManager version, instead of what was saved in the setup file.
    if (mounts.None(a => a.Tool is BAdapter adapter && adapter.IsUpper))
      {
      PunchHolderHint = EToolHint.None;
      FlipPunchHolder = false;
      }

    if (mounts.None(a => a.Tool is BAdapter adapter && !adapter.IsUpper))
      {
      DieHolderHint = EToolHint.None;
      FlipDieHolder = false;
      }
    }

  /// <summary>
  /// [DO NOT REMOVE USED BY OTHER APPS]
  /// </summary>
  public BDie GetSuitableDie(BDie oldDie, double thickness)
    {
    // Only exact-thickness dies are considered here. The result is null when none exist, and Die
    // then falls back to the library default.
    IEnumerable<BDie> dies = TLibrary.It.GetSuitableDies(thickness, exactThickness: true); //Check what's supposed to in stock.
    // The holder filter is applied only when it leaves at least one die; otherwise the full list
    // is kept.
    if (DieHolderHint == EToolHint.ForceUse && DieHolder != null) // Filter by holder
      {var f = dies.Where(a => a.BottomValency == DieHolder.TopValency);
      if (f.Any())
        dies = f;
      }

    // The old die is kept if it is still suitable, so a thickness change does not swap it
    // needlessly.
    if (oldDie != null && dies.Any(a => a.Guid == oldDie.Guid))
      return oldDie;
    return dies.FirstOrDefault();
    }
  #endregion
  }
