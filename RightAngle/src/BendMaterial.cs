/*
 * Pairs each Flux material with bend data (V/R ratio, hardening exponent, deduction entries) and
 * keeps one shared list, loaded lazily from the "material.curl" data file. On first access to All,
 * a missing data file is seeded from the embedded resource, then loaded, and each entry is linked
 * to its Flux material. Save writes both the list and the Flux materials; Reload flushes Flux
 * materials and clears the cache, so the next All access reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RightAngle;

public class BendMaterial
  {
  static List<BendMaterial> sAll;
  public static List<BendMaterial> All
    {
    get
      {
      if (sAll == null)
        {
        string fn = RA.DataFile ("material.curl");
        if (!File.Exists (fn))
          File.WriteAllLines (fn, ResUtils.OpenRead ("Core/material.curl").ReadAllLines ());

        sAll = Flux.API.Sys.LoadCurl (RA.DataFile ("material.curl")) as List<BendMaterial>;
        foreach (var m in sAll)
          {
          // The link is made while Name is still "SS"; the rename that follows goes through the
          // Name setter, which adds "Stainless" to the Flux material's alternative names.
          m.mMaterial ??= Flux.API.Material.Find (m.Name);
          if (m.Name == "SS")
            m.Name = "Stainless";
          }
        }
      return sAll;
      }
    }

  public static void Save()
    {
    Flux.API.Sys.SaveCurl (All, RA.DataFile ("material.curl"));
    Flux.API.Materials.Save();
    }

  public static void Reload()
    {
    Flux.API.Materials.Flush();
    sAll = null;
    }

  public static void AddMaterial()
    {
    Flux.API.Material mm = Flux.API.Material.New();
    Flux.API.Material.Add(mm);
    // Name is set before mMaterial in this initializer, so the setter's alternative-name check
    // does not run here.
    BendMaterial bm = new BendMaterial() { Name = mm.Name, VRratio = 6.18, mMaterial = mm};
    All.Add (bm);
    }

  public static bool RemoveMaterial (int idx)
    {
    var bm = All[idx];
    // Standard entries are never deleted; the caller gets false after the error is shown.
    if (bm.IsStd)
      {
      "Cannot delete standard material".Error();
      return false;
      }
    All.Remove (bm);
    Flux.API.Material.Remove (bm.mMaterial);
    return true;
    }

  public Flux.API.Material FluxMaterial => mMaterial;

  public string Name
    {
    get => mName;
    set
      {
      mName = value;
      if (mMaterial != null)
        {
        // The comparison ignores case, so names differing only in case are not added twice.
        var altname = mMaterial.AltNames.FirstOrDefault (a => a.EqualsIC (value)); // Make sure flux material has a matching name
        if (altname == null)
          {
          var list = new List<string>(mMaterial.AltNames) {value};
          mMaterial.AltNames = list.ToArray();
          }
        }
      }
    } // Name

  // A "Std" item. These are exposed in DB for viewing.
  public bool IsStd { get => mIsStd; set => mIsStd = value; }

  /// <summary>
  /// The Flux material stores ten times this value as a float: setting 45 stores 450f, and reading
  /// gives 45 back.
  /// </summary>
  public double Tensile { get => mMaterial.Tensile / 10; set => mMaterial.Tensile = (float)(value*10); }
  public double SpringbackFactor { get => mMaterial.SpringbackFactor; set => mMaterial.SpringbackFactor = (float)value; }
  public double EModulus { get => mMaterial.EModulus; set => mMaterial.EModulus = (float)value; }
  public double VRratio { get => mVRratio; set => mVRratio = value; }

  public double GetKFactor( double thickness, double radius) => mMaterial.GetKFactor (thickness, radius);

  public Flux.API.Material.BKFactor[] BendKFactor { get => mMaterial.BendKFactor; set => mMaterial.BendKFactor = value; }

  public List<BDEntry> BDEntries { get => mBDEntries; set => mBDEntries = value; }

  public double HardeningExponent { get => mHardeningExponent; set => mHardeningExponent = value; }

  public static BendMaterial Get (string name)
    {
    // We can't match to name exactly, or to alternativenames. For example I need to distringuish Steel from High Tensile Steel
    var retval = All.Where(a => a.mMaterial != null).FirstOrDefault (a => a.mMaterial.AltNames.Contains(name) || a.Name.EqualsIC (name));
    // The name must match an alternative name exactly or Name ignoring case; with no match, the
    // first entry is returned, so All must not be empty.
    return retval ?? All[0];
    }

  List<BDEntry> mBDEntries = new ();
  Flux.API.Material mMaterial;
  string mName;
  bool mIsStd;
  double mVRratio;
  double mHardeningExponent = 0.2;
  public static readonly double MinThickness = 0.1;
  public static readonly double MaxThickness = 25;
  }
