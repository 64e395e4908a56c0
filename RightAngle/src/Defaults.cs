/*
 * Gathers the machine defaults into one DefaultSettings root with five sections: bend cycle, bend
 * program, import/export, timing and miscellaneous. Each property carries attributes for level,
 * range, unit, grouping, Skip and Regen. Each section that has a Filter(name) method decides,
 * property by property, whether that property is shown, using other values in the same section or
 * in EditSettings. BendCycleDefaults turns the old single bend length limit into two limits in
 * RAPostLoad, and gives PinchAdjust a symmetric range through GetPinchAdjustRange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RightAngle
{
   /// <summary>
   /// Each section field starts as a new instance, so a fresh DefaultSettings returns an object for
   /// every section; the setters let a loaded section replace one whole.
   /// </summary>
   public class DefaultSettings
   {
      BendCycleDefaults mBendCycle = new BendCycleDefaults();
      BendPgmDefaults mBendPgm = new BendPgmDefaults();
      ImportExportDefaults mImportExport = new ImportExportDefaults();
      TimingDefaults mTiming = new TimingDefaults();
      MiscDefaults mMisc = new MiscDefaults();

      [SettingsName(2007)]
      public RightAngle.BendCycleDefaults BendCycle
      {
         get => mBendCycle;
         set => mBendCycle = value;
      }

      [SettingsName(2008)]
      public RightAngle.BendPgmDefaults BendPgm
      {
         get => mBendPgm;
         set => mBendPgm = value;
      }

      [SettingsName(656)]
      public RightAngle.ImportExportDefaults ImportExport
      {
         get => mImportExport;
         set => mImportExport = value;
      }

      [SettingsName(2009)]
      public RightAngle.TimingDefaults Timing
      {
         get => mTiming;
         set => mTiming = value;
      }

      [SettingsName(2010)]
      public RightAngle.MiscDefaults Misc
      {
         get => mMisc;
         set => mMisc = value;
      }
   }

   /// <summary>
   /// Its four fields declared here start at zero; the other backing fields, with their non-zero
   /// starting values, are declared after the methods at the end of the class.
   /// </summary>
   public class BendCycleDefaults
   {
      double mSlowDownSpeedPercent;
      double mPinchAdjust;
      double mPinchAdjustLimit;
      int mDwellTime;

      [GroupSettings(2026)]
      [Level(2), Range(1.0, 100.0), Percent]
      public double SlowDownSpeedPercent
      {
         get => mSlowDownSpeedPercent;
         set => mSlowDownSpeedPercent = value;
      }

      [Level(2), Range(1.0, 100.0), Percent, Skip]
      public double PinchPointSpeedPercent
      {
         get => mPinchPointSpeedPercent;
         set => mPinchPointSpeedPercent = value;
      }

      [Level(2), Range(1.0, 100.0), Percent]
      public double BDCSpeedPercent
      {
         get => mBDCSpeedPercent;
         set => mBDCSpeedPercent = value;
      }

      [Level(2), Range(1.0, 100.0), Percent]
      public double BDCSpeedPercentWithSheetSupport
      {
         get => mBDCSpeedPercentWithSheetSupport;
         set => mBDCSpeedPercentWithSheetSupport = value;
      }

      [Level(2), Range(1.0, 100.0), Percent]
      public double ReleaseSpeedPercent
      {
         get => mReleaseSpeedPercent;
         set => mReleaseSpeedPercent = value;
      }

      [Level(2), Range(1.0, 100.0), Percent, Skip]
      public double TDCExtractSpeedPercent
      {
         get => mTDCExtractSpeedPercent;
         set => mTDCExtractSpeedPercent = value;
      }

      [Level(2), Range(1.0, 100.0), Percent]
      public double MaxBGSpeedPercent
      {
         get => mMaxBGSpeedPercent;
         set => mMaxBGSpeedPercent = value;
      }

      [GroupSettings(2029)]
      [Level(2), Range(1.0, 999.0), Length]
      public double SlowDownFromPinchPoint
      {
         get => mSlowDownFromPinchPoint;
         set => mSlowDownFromPinchPoint = value;
      }

      [Level(2), Range(10.0, 999.0), Length]
      public double TDCFromPinchPoint
      {
         get => mTDCFromPinchPoint;
         set => mTDCFromPinchPoint = value;
      }

      /// <summary>
      /// Unlike the properties around it, it has no fixed Range. GetPinchAdjustRange computes
      /// symmetric bounds from PinchAdjustLimit: a limit of 1.5 gives (-1.5, 1.5).
      /// </summary>
      [Level(2), DynamicRange, Length]
      public double PinchAdjust
      {
         get => mPinchAdjust;
         set => mPinchAdjust = value;
      }

      [GroupSettings(2027)]
      [Level(2), Range(0.5, 2.0), Length]
      public double PinchAdjustLimit
      {
         get => mPinchAdjustLimit;
         set => mPinchAdjustLimit = value;
      }

      [Level(2),Range(500,10000),Length]
      public double TwoAngleBendLengthLimit
      {
         get => mTwoAngleBendLengthLimit;
         set => mTwoAngleBendLengthLimit = value;
      }

      [Level(2), Range(500, 10000), Length]
      public double ThreeAngleBendLengthLimit
      {
         get => mThreeAngleBendLengthLimit;
         set => mThreeAngleBendLengthLimit = value;
      }

      /// <summary>
      /// This property is kept as Obsolete and Skip because RAPostLoad still reads its value when
      /// it migrates version 0 data.
      /// </summary>
      [Level(2), Range(500.0, 3000.0), Length,Obsolete("Use Two or three angle separate limit"),Skip]
      public double BendLengthLimitForCorrection
      {
         get => mBendLengthLimitForCorrection;
         set => mBendLengthLimitForCorrection = value;
      }

      [GroupSettings(2028)]
      [Range(100, 30000), Level(2), Time]
      public int DwellTime
      {
         get => mDwellTime;
         set => mDwellTime = value;
      }

      /// <summary>
      /// The sheet-support speed is shown only when the machine's SheetSupport switch is On; every
      /// other name passes.
      /// </summary>
      public bool Filter(string propName)
      {
         if (propName == "BDCSpeedPercentWithSheetSupport")
         {
            return EditSettings.General.Machine.SheetSupport == ESwitch.On;
         }
         return true;
      }

      /// <summary>
      /// For version 0 data, the single old limit is copied into both new limits, so a loaded 2000
      /// becomes 2000 for two-angle and three-angle bends. Any other version keeps the loaded
      /// values. This only works if the loaded fields are already set when the method runs.
      /// </summary>
      public void RAPostLoad(int version)
      {
         if (version == 0)
         {
            mThreeAngleBendLengthLimit = mBendLengthLimitForCorrection;
            mTwoAngleBendLengthLimit = mBendLengthLimitForCorrection;
         }
      }

      /// <summary>
      /// The lower bound is the negative of the limit, so the range is always centred on zero.
      /// </summary>
      public Tuple<double, double> GetPinchAdjustRange()
      {
         return Tuple.Create(-PinchAdjustLimit, PinchAdjustLimit);
      }

      /// <summary>
      /// Backing fields with their starting values. All the percentages start at 100, and the three
      /// length limits start at 1500.
      /// </summary>
      double mPinchPointSpeedPercent = 100.0;
      double mBDCSpeedPercent = 100.0;
      double mBDCSpeedPercentWithSheetSupport = 100.0;
      double mReleaseSpeedPercent = 100.0;
      double mTDCExtractSpeedPercent = 100.0;
      double mMaxBGSpeedPercent = 100.0;
      double mSlowDownFromPinchPoint = 10.0;
      double mTDCFromPinchPoint = 100.0;
      double mTwoAngleBendLengthLimit = 1500.0;
      double mThreeAngleBendLengthLimit = 1500.0;
      double mBendLengthLimitForCorrection = 1500.0;
   }

   /// <summary>
   /// Bend program defaults. Most start at 1.0 or at the enum's zero value, but BendStrokeMethod
   /// starts as TBS and HemPreBendAngle starts at 45.
   /// </summary>
   public class BendPgmDefaults
   {
      ELSMode mSafetyMode = ELSMode.Normal;
      double mAirBendForceFactor = 1.0;
      double mHemmingForceFactor = 1.0;
      EDeflectionMethod mDeflectionMethod;
      /// <summary>
      /// It starts at 0. That is inside its own 0.0–20.0 range, while the other factors start at
      /// 1.0.
      /// </summary>
      double mRigitidyFactor;
      double mStiffnessFactor = 1.0;
      double mAngleCorrectionFactor = 1.0;
      double mDeflectionFactor = 1.0;
      E3AngleCorrectionMethod mCorrectionMethod;
      EBendCalcMethod mBendCalcMethod;
      EBendCalcMethod mBendStrokeMethod = EBendCalcMethod.TBS;
      double mHemPreBendAngle = 45.0;
      EModeVal mAddCrownAimToR;
      EModeVal mKeepFlangeHeight;
      ETDCReference mTDCReferencePoint;

      [GroupSettings(2030)]
      [Level(2)]
      public ELSMode SafetyMode
      {
         get => mSafetyMode;
         set => mSafetyMode = value;
      }

      [GroupSettings(2031)]
      [Level(3)]
      [Range(0.1, 5.0)] public double AirBendForceFactor
      {
         get => mAirBendForceFactor;
         set => mAirBendForceFactor = value;
      }

      [Level(3), Range(0.1, 10.0)]
      public double HemmingForceFactor
      {
         get => mHemmingForceFactor;
         set => mHemmingForceFactor = value;
      }

      [GroupSettings(2032)]
      [Level(3), Regen]
      public EDeflectionMethod DeflectionMethod
      {
         get => mDeflectionMethod;
         set => mDeflectionMethod = value;
      }

      [Level(3), Range(0.1, 20.0)]      
      public double StiffnessFactor
      {
         get => mStiffnessFactor;
         set => mStiffnessFactor = value;
      }

      [Level(3),Range(0.0,20.0)]
      public double RigitidyFactor
      {
         get => mRigitidyFactor;
         set => mRigitidyFactor = value;
      }

      [Level(3)] [Range(0.1, 1.50)]
      public double AngleCorrectionFactor
      {
         get => mAngleCorrectionFactor;
         set => mAngleCorrectionFactor = value;
      }

      [Level(3), Range(0.1, 1.50)]
      public double DeflectionFactor
      {
         get => mDeflectionFactor;
         set => mDeflectionFactor = value;
      }

      [Level(3)]
      public E3AngleCorrectionMethod ThreeAngleCorrectionMethod
      {
         get => mCorrectionMethod;
         set => mCorrectionMethod = value;
      }

      [Level(3), Regen]
      public EBendCalcMethod BendCalcMethod
      {
         get => mBendCalcMethod;
         set => mBendCalcMethod = value;
      }

      [Level(3)]
      public EBendCalcMethod BendStrokeMethod
      {
         get => mBendStrokeMethod;
         set => mBendStrokeMethod = value;
      }

      [Level(2), GroupSettings(614), Angle, Range(10.0, 60.0)]
      public double HemPreBendAngle
      {
         get => mHemPreBendAngle;
         set => mHemPreBendAngle = value;
      }

      [Level(3)]
      public EModeVal AddCrownAimToR
      {
         get => mAddCrownAimToR;
         set => mAddCrownAimToR = value;
      }

      [Level(3)]
      public EModeVal KeepFlangeHeight
      {
         get => mKeepFlangeHeight;
         set => mKeepFlangeHeight = value;
      }

      [Level(3), Skip]
      public ETDCReference TDCReferencePoint
      {
         get => mTDCReferencePoint;
         set => mTDCReferencePoint = value;
      }

      /// <summary>
      /// DeflectionMethod picks which deflection inputs appear: Calibration shows only
      /// DeflectionFactor, Theory shows StiffnessFactor and RigitidyFactor, and any other method
      /// hides all three. AddCrownAimToR needs a crowning mode other than None. BendStrokeMethod
      /// appears only when BendCalcMethod is TBS.
      /// </summary>
      public bool Filter(string name)
      {
         switch (name)
         {
            case "DeflectionFactor":
               return DeflectionMethod == EDeflectionMethod.Calibration;
            case "StiffnessFactor":
            case "RigitidyFactor":
               return DeflectionMethod == EDeflectionMethod.Theory;
            case "AddCrownAimToR":
               return EditSettings.YAxisSettings.Crowning.CrowningMode != ECrowningMode.None;
            case "BendStrokeMethod":
               return BendCalcMethod == EBendCalcMethod.TBS;
         }
         return true;
      }

      /// <summary>
      /// TBS is offered only on a Valdano brake with TBS installed; otherwise it is removed from the
      /// choices.
      /// </summary>
      public static List<EBendCalcMethod> GetBendCalcMethodValues()
      {
         // The list holds the enum values in declaration order. Removing TBS leaves the others in
         // that order, so the choices never include TBS unless both conditions hold.
         List<EBendCalcMethod> items = Enum.GetValues(typeof(EBendCalcMethod)).Cast<EBendCalcMethod>().ToList();
         if (!RUtils.Brake.IsValdano || !Parameters.IsTBSInstalled)
            items.Remove(EBendCalcMethod.TBS);
         return items;
      }
   }


   /// <summary>
   /// Timing values. Every property here is Level 10 and Skip; only the constants and
   /// PLCCommCheckTime are computed.
   /// </summary>
   public class TimingDefaults
   {
      public const int TimeOut = 4;
      /// <summary>
      /// Evaluated at compile time: 4 * 0.375 = 1.5.
      /// </summary>
      public const double LogTimeOut = TimeOut * 0.375;

      /// <summary>
      /// 4 * 500 = 2000, inside the 100–2500 range below.
      /// </summary>
      int mAxisCommandTimeOut = 4 * 500;
      int mPLCCycleTime = 50;
      int mContinousErrorGap = 4000;
      int mCommTimeOut = 1000;
      int mWaitInLoopTime = 50;
      int mCommWaitTime = 1000;
      int mCommUpdateTime = 200;

      [Range(100, 2500), Time, Level(10), Skip]
      public int AxisCommandTimeOut
      {
         get => mAxisCommandTimeOut;
         set => mAxisCommandTimeOut = value;
      }

      [Range(40, 1000), Time, Level(10), Skip]
      public int PLCCycleTime
      {
         get => mPLCCycleTime;
         set => mPLCCycleTime = value;
      }

      [Range(100, 10000), Time, Level(10), Skip]
      public int ContinousErrorGap
      {
         get => mContinousErrorGap;
         set => mContinousErrorGap = value;
      }

      [Range(500, 60000), Time, Level(10), Skip]
      public int CommTimeOut
      {
         get => mCommTimeOut;
         set => mCommTimeOut = value;
      }

      [Range(2, 500), Time, Level(10), Skip]
      public int WaitInLoopTime
      {
         get => mWaitInLoopTime;
         set => mWaitInLoopTime = value;
      }

      [Range(100, 3000), Time, Level(10), Skip]
      public int CommWaitTime
      {
         get => mCommWaitTime;
         set => mCommWaitTime = value;
      }

      [Range(100, 500), Time, Level(10), Skip]
      public int CommUpdateTime
      {
         get => mCommUpdateTime;
         set => mCommUpdateTime = value;
      }

      [Id(10, 0), Skip]
      public int PLCCommCheckTime => Math.Max(2 * CommUpdateTime, MUtil.PLCCommCheckTime);
   }

   /// <summary>
   /// Jog tonnage, tonnage limits, distance tolerance, loading count, backgauge values and the
   /// manual X axis options. Several fields start at zero or false.
   /// </summary>
   public class MiscDefaults
   {
      double mDefaultTonnageInJog = 5.0;
      double mMaxTonnageInJog = 20.0;
      double mMinTonnage;
      double mMaxTonnage;
      double mDistanceEpsilonFactor=0.1;
      int mPartialLoadingMaxCount = 10;
      int mZBGSpeedDiffPercent;
      double mMaxBGCorrection;
      double mXLimitedSpeed = 33.0;
      bool mUseFlangeHeight;
      bool mIsManualXMounted;

      [GroupSettings(2033)]
      [Level(3), Range(0.1, 12.0), Tonnage]
      public double DefaultTonnageInJog
      {
         get => mDefaultTonnageInJog;
         set => mDefaultTonnageInJog = value;
      }

      [Level(3), Range(0.1, 1000.0), Tonnage]
      public double MaxTonnageInJog
      {
         get => mMaxTonnageInJog;
         set => mMaxTonnageInJog = value;
      }

      [Level(3), Range(0.1, 12.0), Tonnage, Skip]
      public double MinTonnage
      {
         get => mMinTonnage;
         set => mMinTonnage = value;
      }

      [Level(3), Range(10.0, 500.0), Tonnage, Skip] public double MaxTonnage
      {
         get => mMaxTonnage;
         set => mMaxTonnage = value;
      }

      [Range(0.01,0.1), Length, Level(10), Skip]
      public double DistanceEpsilonFactor
      {
         // Reads go through Clamp(0.01, 0.1), the same bounds as the Range, while the setter
         // stores the value unchanged. A stored 0.5 therefore still reads as 0.1.
         get => mDistanceEpsilonFactor.Clamp(0.01, 0.1);
         set => mDistanceEpsilonFactor = value;
      }

      [Range(3, 10), Level(10), Skip]
      public int PartialLoadingMaxCount
      {
         get => mPartialLoadingMaxCount;
         set => mPartialLoadingMaxCount = value;
      }

      [GroupSettings(2034)]
      [Level(3), Range(1, 100), Percent]
      public int ZBGSpeedDiffPercent
      {
         get => mZBGSpeedDiffPercent;
         set => mZBGSpeedDiffPercent = value;
      }

      [Level(3), Range(0.0, 10.0), Length, Skip]
      public double MaxBGCorrection
      {
         get => mMaxBGCorrection;
         set => mMaxBGCorrection = value;
      }

      [Level(3), Skip]
      public bool UseFlangeHeight
      {
         get => mUseFlangeHeight;
         set => mUseFlangeHeight = value;
      }

      [Regen, Skip]
      public bool IsManualXMounted
      {
         get => mIsManualXMounted;
         set => mIsManualXMounted = value;
      }

      [Range(1.0, 33.0),Speed,Skip]
      public double XLimitedSpeed
      {
         get => mXLimitedSpeed;
         set => mXLimitedSpeed = value;
      }

      /// <summary>
      /// IsManualXMounted appears only when AddtionalManualX is On. XLimitedSpeed also needs the
      /// flag to be true and calls Filter again for the flag's own condition, so a flag left true
      /// after the switch is turned Off still hides the speed. The recursion stops after one level
      /// because the IsManualXMounted case does not call Filter.
      /// </summary>
      public bool Filter(string name)
      {
         switch (name)
         {
            case "IsManualXMounted":
               return EditSettings.General.Machine.AddtionalManualX == ESwitch.On;
            case "XLimitedSpeed":
               return IsManualXMounted && Filter("IsManualXMounted");
         }
         return true;
      }
   }

   /// <summary>
   /// A single import/export option, with its own group heading.
   /// </summary>
   public class ImportExportDefaults
   {
      bool mInteriorDXFAngle;

      [Level(2), GroupSettings(657)]
      public bool InteriorDXFAngle
      {
         get => mInteriorDXFAngle; set => mInteriorDXFAngle = value;
      }
   }
}
