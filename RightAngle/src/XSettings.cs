/*
 * Supplies what a settings editor binds to: WPF validation rules for whole and decimal entries, a
 * value converter that scales numbers by a measure, and attributes that tag settings members with
 * caption ids, measures, ranges, order, user level and marker flags. AxisSettings is one such
 * settings object. Its properties carry those attributes, and its node and range methods return
 * values that depend on the other axes in EditSettings or on its own current fields.
 * DoubleValidation can take a parameterless method returning Tuple<double, double>, the shape of
 * the AxisSettings range methods, and calls it again on every validation. Filter and GetMeasure
 * let the caller hide settings or swap their measure per axis, based on axis type, name and
 * communication type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using Flux.API;
using System.ComponentModel;

namespace RightAngle
{
	/// <summary>
	/// Accepts text that parses as an int within Min..Max, both ends inclusive; the defaults span
	/// the whole int range, so the parameterless form only checks that the text is an integer.
	/// </summary>
	public class IntValidation : System.Windows.Controls.ValidationRule, System.ComponentModel.INotifyPropertyChanged
	{
		public IntValidation()
		{
		}

		public IntValidation(int nMin, int nMax)
		{
			mnMin = nMin;
			mnMax = nMax;
		}

		/// <summary>
		/// Min and Max raise PropertyChanged on set so anything bound to the limits sees the
		/// change; the two-argument constructor writes the fields directly and raises nothing.
		/// </summary>
		public int Min
		{
			get { return mnMin; }
			set { mnMin = value; OnModified("Min"); }
		}

		public int Max
		{
			get { return mnMax; }
			set { mnMax = value; OnModified("Max"); }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			int nVal;
			// The value is parsed from its ToString text, so a boxed int and a string both work; a
			// parse failure and a range failure give different messages, and the range message is
			// filled with both limits, e.g. Min 1, Max 100 and an entry of 150 report 1 and 100.
			if (!int.TryParse(value.ToString(), out nVal))
				return new ValidationResult(false, StringExtensions.X(702));

			if (nVal < mnMin || nVal > mnMax)
				return new ValidationResult(false, StringExtensions.X(StringStrs.RangeErrorFmt, mnMin.ToString(), mnMax.ToString()));

			return ValidationResult.ValidResult;
		}

		protected void OnModified(string str)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(str));
		}

		private int mnMin = int.MinValue;
		private int mnMax = int.MaxValue;
	}


	/// <summary>
	/// Checks a decimal entry in two stages: a format check that rejects needless decimal notation,
	/// then an inclusive range check whose limits come from Min/Max or, when a method is given,
	/// from calling that method on the source object each time.
	/// </summary>
	public class DoubleValidation : ValidationRule, INotifyPropertyChanged
	{
		public DoubleValidation(double fMin, double fMax, object obj, MethodInfo mi)
		{
			mfMin = fMin;
			mfMax = fMax;
			mSource = obj;
			mMethod = mi;
		}

		public double Min
		{
			get { return mfMin; }
			set { mfMin = value; OnModified("Min"); }
		}

		public double Max
		{
			get { return mfMax; }
			set { mfMax = value; OnModified("Max"); }
		}

		/// <summary>Display units per base unit, applied to the limits a range method returns.</summary>
		public double Scale { get; set; } = 1;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// One shared result instance serves every format failure of every DoubleValidation.
		/// </summary>
		static readonly ValidationResult sInvalidResult = new ValidationResult(false, StringExtensions.X(703));

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			var val = value.ToString();
			var index = val.IndexOf('.');
			double fVal;

			// Rejected: text ending in '.', text that doesn't parse, and text containing '.' that
			// ends in '0', has value zero, or whose part from the '.' on parses as zero. So '2.5'
			// and '10' pass, while '2.', '2.50', '2.0' and '0.0' fail; a trailing zero counts only
			// after a decimal point.
			if (val.EndsWith(".") || !double.TryParse(val, out fVal) || (index != -1 && (val.EndsWith("0") || fVal.IsZero() ||
				(double.TryParse(val.AsSpan(index), out var fDec) && fDec.IsZero()))))
				return sInvalidResult;

			double min = mfMin, max = mfMax;
			// With a method, Min and Max are ignored: the method is invoked with no arguments on
			// the source and its result is cast to Tuple<double, double>, both items multiplied by
			// Scale, e.g. (0, 50) with Scale 2 gives 0..100.
			if (mMethod != null)
			{
				var minMax = mMethod.Invoke(mSource, null) as Tuple<double, double>;
				min = minMax.Item1 * Scale;
				max = minMax.Item2 * Scale;
			}

			// Both limits are inclusive, and the message shows them formatted by ToS with
			// RALib.DecimalPlace.
			if (fVal < min || fVal > max)
				return new ValidationResult(false, StringExtensions.X(StringStrs.RangeErrorFmt, min.ToS(RALib.DecimalPlace), max.ToS(RALib.DecimalPlace)));

			return ValidationResult.ValidResult;
		}

		protected void OnModified(string str)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(str));
		}

		readonly object mSource;
		readonly MethodInfo mMethod;
		/// <summary>
		/// Defaults are the extremes of double, so without a method almost any parsed value is in
		/// range.
		/// </summary>
		double mfMin = double.MinValue;
		double mfMax = double.MaxValue;
	}


	/// <summary>
	/// Converts numbers for display and back according to the MeasureAttribute passed as the
	/// converter parameter; without one, values pass through unchanged in both directions. It is a
	/// single shared instance created on first use of It.
	/// </summary>
	public class UnitConverter : IValueConverter
	{
		static UnitConverter sIt;
		public static UnitConverter It => sIt ?? (sIt = new UnitConverter());

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var measure = parameter as MeasureAttribute;
			if (measure == null)
				return value;
			return System.Convert.ToDouble(value).ToSWithoutUnit(-1, measure.Value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var measure = parameter as MeasureAttribute;
			if (measure == null)
				return value;
			// The entered number is divided by UI.GetScale for the measure and returned as text
			// formatted to RALib.DecimalPlace, e.g. with a scale of 10 an entry of 25 becomes 2.5.
			return (System.Convert.ToDouble(value) / UI.GetScale(measure.Value)).ToS(RALib.DecimalPlace);
		}
	}


	/// <summary>
	/// In AxisSettings it sits on the first property of each group, e.g. Comm with 2000 and
	/// PosLimit with 2001; the properties that follow carry no group id of their own.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class GroupSettingsAttribute : Attribute
	{
		public int StrID { get; private set; }
		public GroupSettingsAttribute(int id) { StrID = id; }
		/// <summary>
		/// The name only documents the group; the caption comes from id.
		/// </summary>
		public GroupSettingsAttribute(string name, int id) : this(id) { }
	};

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SettingsNameAttribute : Attribute
	{
		public int StrID { get; private set; }
		public SettingsNameAttribute(int id) { StrID = id; }
	};

	/// <summary>
	/// Base of the unit tags: each subclass only fixes the EMeasure passed to this constructor, so
	/// code reading Value treats every subclass alike. Several subclasses add a shared It instance
	/// for places that pick a measure in code, such as GetMeasure.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class MeasureAttribute : Attribute
	{
		public MeasureAttribute(EMeasure measure)
		{
			Value = measure;
		}

		public EMeasure Value { get; private set; }
	}

	public sealed class LengthAttribute : MeasureAttribute
	{
		public LengthAttribute() : base(EMeasure.Length)
		{
		}
		/// <summary>
		/// The name argument is ignored; the measure is always Length.
		/// </summary>
		public LengthAttribute(string name) : this() { }
	};

	public sealed class AngleAttribute : MeasureAttribute
	{
		public AngleAttribute() : base(EMeasure.Angle) { }
		static AngleAttribute sIt;
		/// <summary>
		/// It creates the instance on first use and returns that same instance afterwards; the
		/// other It properties below work the same way.
		/// </summary>
		public static AngleAttribute It => sIt ?? (sIt = new AngleAttribute());
	};

	public sealed class LengthMicronAttribute : MeasureAttribute
	{
		public LengthMicronAttribute() : base(EMeasure.LengthMicron) { }
		static LengthMicronAttribute sIt;
		public static LengthMicronAttribute It => sIt ?? (sIt = new LengthMicronAttribute());
	};


	public sealed class SpeedAttribute : MeasureAttribute
	{
		public SpeedAttribute() : base(EMeasure.Speed)
		{
		}
	};

	public sealed class RotationalSpeedAttribute : MeasureAttribute
	{
		public RotationalSpeedAttribute() : base(EMeasure.RotationalSpeed) { }
		static RotationalSpeedAttribute sIt;
		public static RotationalSpeedAttribute It => sIt ?? (sIt = new RotationalSpeedAttribute());
	}

	public sealed class RotationalSpeedInRPSAttribute : MeasureAttribute
	{
		public RotationalSpeedInRPSAttribute() : base(EMeasure.RotationalSpeedInRPS) { }
		static RotationalSpeedInRPSAttribute sIt;
		public static RotationalSpeedInRPSAttribute It => sIt ?? (sIt = new RotationalSpeedInRPSAttribute());
	}


	public sealed class RotationInCntsAttribute : MeasureAttribute
	{
		public RotationInCntsAttribute() : base(EMeasure.RotationInCnt) { }
		static RotationInCntsAttribute sIt;
		public static RotationInCntsAttribute It => sIt ?? (sIt = new RotationInCntsAttribute());
	}

	public sealed class MomentOfInertiaAttribute : MeasureAttribute
	{
		public MomentOfInertiaAttribute() : base(EMeasure.MomentOfInertia)
		{

		}
	};


	[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
	public sealed class OrderAttribute : Attribute
	{
		readonly int mOrder;

		/// <summary>
		/// [CallerLineNumber] makes an attribute written without an argument take the source line
		/// where it is applied; AxisSettings passes explicit numbers instead.
		/// </summary>
		public OrderAttribute([CallerLineNumber] int order = 0)
		{
			mOrder = order;
		}

		public int Order => mOrder;
	}


	public sealed class AngularVelocityAttribute : MeasureAttribute
	{
		public AngularVelocityAttribute() : base(EMeasure.AngularVelocity) { }
		static AngularVelocityAttribute sIt;
		public static AngularVelocityAttribute It => sIt ?? (sIt = new AngularVelocityAttribute());
	}

	public sealed class AccelerationAttribute : MeasureAttribute
	{
		public AccelerationAttribute() : base(EMeasure.Acceleration) { }
	}

	public sealed class TorqueConstantAttribute : MeasureAttribute
	{
		public TorqueConstantAttribute() : base(EMeasure.TorqueConstant) { }
	}

	public sealed class BaudRateAttribute : MeasureAttribute
	{
		public BaudRateAttribute() : base(EMeasure.BaudRate) { }
	}

	public sealed class FieldStrengthAttribute : MeasureAttribute
	{
		public FieldStrengthAttribute() : base(EMeasure.FieldStrength) { }
	}

	public sealed class ForceAttribute : MeasureAttribute
	{
		public ForceAttribute() : base(EMeasure.Force) { }
	}

	public sealed class TonnageAttribute : MeasureAttribute
	{
		public TonnageAttribute() : base(EMeasure.Tonnage) { }
	}

	public sealed class TorqueAttribute : MeasureAttribute
	{
		public TorqueAttribute() : base(EMeasure.Torque) { }
	}

	public sealed class TimeAttribute : MeasureAttribute
	{
		public TimeAttribute() : base(EMeasure.Time) { }
	}

	public sealed class TimeInSAttribute : MeasureAttribute
	{
		public TimeInSAttribute() : base(EMeasure.TimeInS) { }
	}

	public sealed class Time5Attribute : MeasureAttribute
	{
		public Time5Attribute() : base(EMeasure.Time5) { }
	}

	public sealed class TimeInHoursAttribute : MeasureAttribute
	{
		public TimeInHoursAttribute() : base(EMeasure.TimeInH) { }
	}

	public sealed class TimeInMinsAttribute : MeasureAttribute
	{
		public TimeInMinsAttribute() : base(EMeasure.TimeInMin) { }
	}

	public sealed class CurrentAttribute : MeasureAttribute
	{
		public CurrentAttribute() : base(EMeasure.Current) { }
	}

	public sealed class CurrentInAAttribute : MeasureAttribute
	{
		public CurrentInAAttribute() : base(EMeasure.CurrentInA) { }
	}

	public sealed class RotationalDisplacementAttribute : MeasureAttribute
	{
		public RotationalDisplacementAttribute() : base(EMeasure.RotationalDisplacement) { }
	}

	public sealed class VoltageAttribute : MeasureAttribute
	{
		public VoltageAttribute() : base(EMeasure.Voltage) { }
	}

	public sealed class VoltageInmVAttribute : MeasureAttribute
	{
		public VoltageInmVAttribute() : base(EMeasure.VoltageInmV) { }
		static VoltageInmVAttribute sIt;
		public static VoltageInmVAttribute It => sIt ?? (sIt = new VoltageInmVAttribute());
	}

	public sealed class StiffnessForceAttribute : MeasureAttribute
	{
		public StiffnessForceAttribute() : base(EMeasure.StiffnessForce) { }
		/// <summary>
		/// Both strings are ignored; only the StiffnessForce measure is kept.
		/// </summary>
		public StiffnessForceAttribute(string name, string unitName) : this() { }
	}

	public sealed class PressureAttribute : MeasureAttribute
	{
		public PressureAttribute() : base(EMeasure.Pressure) { }
	}

	public sealed class ValveAttribute : MeasureAttribute
	{
		public ValveAttribute() : base(EMeasure.Valve) { }
	}

	public sealed class PercentAttribute : MeasureAttribute
	{
		public PercentAttribute() : base(EMeasure.Percent) { }
	}

	public sealed class ResolutionAttribute : MeasureAttribute
	{
		public ResolutionAttribute() : base(EMeasure.Resolution) { }
	}

	/// <summary>
	/// AllowMultiple lets one member carry several Range attributes; each ranged member in
	/// AxisSettings carries one.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public sealed class RangeAttribute : Attribute
	{
		public readonly double Min, Max;

		public RangeAttribute(double min, double max)
		{
			Min = min;
			Max = max;
		}
	}

	/// <summary>
	/// Tags a member with a user level number; every level in AxisSettings is 3, the value
	/// MLev.Expert names.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class LevelAttribute : Attribute
	{
		public readonly int Level;

		public LevelAttribute(int nLevel)
		{
			Level = nLevel;
		}
	}

	/// <summary>
	/// Named user levels for LevelAttribute; Expert is the level of the machine settings (3).
	/// </summary>
	public static class MLev
	{
		public const int Expert = 3;
	}

	/// <summary>
	/// This and the four attributes after it carry no data, so only their presence on a member
	/// matters to whatever reads them.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class SkipAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class RegenAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class RegenTabAttribute : Attribute
	{
		public RegenTabAttribute()
		{
		}
	}

	/// <summary>
	/// In AxisSettings it marks ParkPos, whose limits GetParkPosRange builds from the current
	/// NegLimit and PosLimit.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class DynamicRangeAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a method rather than a property, as on AxisSettings.Compensation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class RACmdAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class IdAttribute : Attribute
	{
		public readonly int Id, Id2;

		/// <summary>
		/// A call with one int binds to the stepId constructor, since C# prefers an overload that
		/// needs no default filled in; both paths give Id equal to that argument and Id2 of 0.
		/// </summary>
		public IdAttribute(int id, int id2 = 0)
		{
			Id = id;
			Id2 = id2;
		}

		/// <summary>
		/// stepId is the parameter id under another name; it fills the gaps of the Id numbering.
		/// </summary>
		public IdAttribute(int stepId) : this(stepId, 0) { }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class IdInstanceAttribute : Attribute
	{
		public readonly int InstanceNo;
		public IdInstanceAttribute(int instanceNo)
		{
			InstanceNo = instanceNo;
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class VolumeInCCAttribute : MeasureAttribute
	{
		public VolumeInCCAttribute() : base(EMeasure.VolumeInCC) { }
	}

	/// <summary>
	/// Settings of one axis: each property pairs with a backing field whose initializer is its
	/// default, and its attributes give group, measure, range, level and order. The setters do no
	/// range checking themselves.
	/// </summary>
	public class AxisSettings
	{
		/// <summary>
		/// MinAcc and MaxAcc equal the Range limits written on Acceleration and Deceleration.
		/// </summary>
		public const double MinAcc = 1, MaxAcc = 99999;

		[Skip]
		[Order(74)]
		public int Id { get => mId; set => mId = value; }
		int mId;

		[Skip]
		[Order(78)]
		public string Name { get => mName; set => mName = value; }
		string mName;
		[Skip]
		[Order(82)]
		public bool Enabled { get => mEnabled; set => mEnabled = value; }
		bool mEnabled;

		[Skip]
		[Order(86)]
		public EAxisType AxisType { get => mAxisType; set => mAxisType = value; }
		EAxisType mAxisType;

		[Level(3)]
		[Skip]
		[Order(90)]
		public bool HandWheel { get => mHandWheel; set => mHandWheel = value; }
		bool mHandWheel;


		[GroupSettings(2000)]
		[Regen]
		[Level(3)]
		[Order(94)]
		public ECommType Comm
		{
			get => mComm;
			set
			{
				// Setting the current value again returns before any alert; a real change shows
				// the alert over EditSettings.It unless RA.Testing is set, and the value is stored
				// afterwards in either case.
				if (mComm == value)
					return;
				if (!RA.Testing)
					PromptBox.Alert(EditSettings.It, StringExtensions.X(662));
				SetComm(value);
			}
		}

		/// <summary>
		/// Stores the communication type with no alert; ReEnable uses it to switch to Virtual
		/// silently.
		/// </summary>
		internal void SetComm(ECommType comm) => mComm = comm;

		ECommType mComm;

		[Level(3)]
		[Order(105)]
		public ENodeId Node { get => mNode; set => mNode = value; }
		ENodeId mNode;

		[Level(3)]
		[Order(109)]
		public bool HardwareLimitEnabled { get => mHardwareLimitEnabled; set => mHardwareLimitEnabled = value; }
		bool mHardwareLimitEnabled;

		[Level(3)]
		[Order(114)]
		[DynamicRange]
		[Length]
		public double ParkPos { get => mParkPos; set => mParkPos = value; }
		double mParkPos;

		[GroupSettings(2001)]
		[Length]
		[Range(-10000, 10000)]
		[Level(3)]
		[Order(118)]
		public double PosLimit { get => mPosLimit; set => mPosLimit = value; }
		/// <summary>
		/// PosLimit and NegLimit start at the ends of their Range, so a new axis begins with the
		/// widest allowed limits.
		/// </summary>
		double mPosLimit = 10000;

		[Length]
		[Range(-10000, 10000)]
		[Level(3)]
		[Order(122)]
		public double NegLimit { get => mNegLimit; set => mNegLimit = value; }
		double mNegLimit = -10000;

		[Range(0, 1000)]
		[Length]
		[Level(3)]
		[Order(126)]
		public double MinSpacing { get => mMinSpacing; set => mMinSpacing = value; }
		double mMinSpacing;

		[GroupSettings(2025)]
		[Speed]
		[Range(-10000, 10000)]
		[Level(3)]
		[Order(130)]
		public double Velocity { get => mVelocity; set => mVelocity = value; }
		double mVelocity = 10;

		[Acceleration]
		[Range(1, 99999)]
		[Level(3)]
		[Order(134)]
		public int Acceleration { get => mAcceleration; set => mAcceleration = value; }
		int mAcceleration = 100;

		[Acceleration]
		[Range(1, 99999)]
		[Level(3)]
		[Order(138)]
		public int Deceleration { get => mDeceleration; set => mDeceleration = value; }
		int mDeceleration = 100;

		[Percent]
		[Range(1, 100)]
		[Level(3)]
		[Order(142)]
		public int EmergencyDecelerationTime { get => mEmergencyDecelerationTime; set => mEmergencyDecelerationTime = value; }
		int mEmergencyDecelerationTime = 70;

		[Time]
		[Range(2, 999999)]
		[Level(3)]
		[Order(146)]
		public int Jerk { get => mJerk; set => mJerk = value; }
		int mJerk = 10;

		[Range(0, 4294967296)]
		[Level(3)]
		[Order(150)]
		public double Increments { get => mIncrements; set => mIncrements = value; }
		double mIncrements = 400;

		[Range(1, 100)]
		[Percent]
		[Level(3)]
		[Order(154)]
		public int ForwardVelocity { get => mForwardVelocity; set => mForwardVelocity = value; }
		int mForwardVelocity = 100;

		[Range(1, 100)]
		[Percent]
		[Level(3)]
		[Order(158)]
		public int ReverseVelocity { get => mReverseVelocity; set => mReverseVelocity = value; }
		int mReverseVelocity = 100;

		[Range(1, 100)]
		[Percent]
		[Level(3)]
		[Order(162)]
		public int JogBigVelocity { get => mJogBigVelocity; set => mJogBigVelocity = value; }
		int mJogBigVelocity = 50;

		[Range(1, 100)]
		[Percent]
		[Level(3)]
		[Order(166)]
		public int JogSmallVelocity { get => mJogSmallVelocity; set => mJogSmallVelocity = value; }
		int mJogSmallVelocity = 25;

		[GroupSettings(2002)]
		[Length]
		[Range(-10000, 10000)]
		[Level(3)]
		[Order(170)]
		public double HomeOffset { get => mHomeOffset; set => mHomeOffset = value; }
		double mHomeOffset;

		[Level(3)]
		[Order(174)]
		public EDirection HomingDirection { get => mHomingDirection; set => mHomingDirection = value; }
		EDirection mHomingDirection = EDirection.Down;

		[Percent]
		[Range(1, 100)]
		[Level(3)]
		[Order(178)]
		public double ReferenceSearchSpeed { get => mReferenceSearchSpeed; set => mReferenceSearchSpeed = value; }
		double mReferenceSearchSpeed = 10;

		[Percent]
		[Range(1, 100)]
		[Level(3)]
		[Skip]
		[Order(182)]
		public double HomingAcceleration { get => mHomingAcceleration; set => mHomingAcceleration = value; }
		double mHomingAcceleration = 100;

		[Level(3)]
		[Order(186)]
		public EHomeSwitch ReferenceSwitch { get => mReferenceSwitch; set => mReferenceSwitch = value; }
		EHomeSwitch mReferenceSwitch;

		[Level(3)]
		[Obsolete("Use AxisCountDirection instead")]
		[Skip]
		[Order(190)]
		public EDirection CountDirection { get => mCountDirection; set => mCountDirection = value; }
		EDirection mCountDirection;

		[Level(3)]
		[Order(197)]
		public EDirection AxisCountDirection { get => mAxisCountDirection; set => mAxisCountDirection = value; }
		EDirection mAxisCountDirection;

		[Level(3)]
		[Order(201)]
		[Range(0, 99)]
		public int HomingSequence { get => mHomingSequence; set => mHomingSequence = value; }
		int mHomingSequence;

		[GroupSettings(1040)]
		[Length]
		[Range(0, 10)]
		[Level(3)]
		[Order(205)]
		public double PositionTolerance { get => mPositionTolerance; set => mPositionTolerance = value; }
		double mPositionTolerance = 0.1;

		[Range(-10000, 10000)]
		[Level(3)]
		[Order(209)]
		public double PGain { get => mPGain; set => mPGain = value; }
		double mPGain;

		[Range(-10000, 10000)]
		[Level(3)]
		[Order(213)]
		public double FeedForwardSpeedGain { get => mFeedForwardSpeedGain; set => mFeedForwardSpeedGain = value; }
		double mFeedForwardSpeedGain;

		[Percent]
		[Range(1, 100)]
		[Level(3)]
		[Order(217)]
		public double IGain { get => mIGain; set => mIGain = value; }
		double mIGain;

		[Range(0, 10000)]
		[Level(3)]
		[Order(221)]
		public double BacklashCompensation { get => mBacklashCompensation; set => mBacklashCompensation = value; }
		double mBacklashCompensation;

		[Range(0.001, 10000)]
		[Length]
		[Level(3)]
		[Order(225)]
		public double Distance { get => mDistance; set => mDistance = value; }
		double mDistance = 1;

		/// <summary>
		/// Returns the nodes of comm not held by another enabled, non-dummy axis on the same comm.
		/// Candidates start as every ENodeId except MinusOne and are narrowed per comm: Physical to
		/// 3 and 4, Magellan to values up to 4, Virtual up to 28. Passing the caller's own node as
		/// current keeps it listed. Example: Physical, not a demo machine, another enabled axis on
		/// node 3 gives [4].
		/// </summary>
		public static List<ENodeId> GetAvailableNodeId(ECommType comm, ENodeId current = ENodeId.MinusOne)
		{
			// nodes is a deferred query, so EditSettings.AxisSettings is read when the final Where
			// calls Contains, after the demo additions below.
			var nodes = EditSettings.AxisSettings.Where(a => a.Comm == comm && a.Node != current && a.Enabled && !a.IsDummy()).Select(a => (int)a.Node);
			var All = Enum.GetValues<ENodeId>().Except(ENodeId.MinusOne).Select(a => (int)a);

			if (comm == ECommType.Physical)
				All = All.Where(a => a == 3 || a == 4); //Only 2 axis!
			if (comm == ECommType.Magellan)
				All = All.Where(a => a <= 4);
			if (comm == ECommType.Virtual)
				All = All.Where(a => a <= 28);
			//1 and 2 only available when in Demo mode
			var machine = EditSettings.YAxisSettings.General.MachineType;
			// On a demo machine nodes 1 and 2 are marked taken for the comm each Y demo axis uses,
			// and for Physical both are added as candidates, so a Physical comm offers 1 or 2 only
			// when the matching Y demo axis is on another comm.
			if (EditSettings.YAxisSettings.General.IsDemoMachine)
			{
				if (comm == EditSettings.YAxisSettings.General.Y1DemoComm)
					nodes = nodes.ConcatSingle(1);
				if (comm == EditSettings.YAxisSettings.General.Y2DemoComm)
					nodes = nodes.ConcatSingle(2);
				if (comm == ECommType.Physical)
					All = All.ConcatSingle(1).ConcatSingle(2);
			}
			return All.Where(a => !nodes.Contains(a)).Select(a => (ENodeId)a).ToList();
		}

		[RACmd]
		[Level(3)]
		public void Compensation()
		{
			var name = Name;
			if (RUtils.Brake.XTogether && Name == "X") name = "X1";
			var axis = RUtils.Brake.Axes.FirstOrDefault(a => a.Name == name);
			if (axis != null)
			{
				var dlg = new Compensation(axis);
				dlg.ShowDialog();
			}
		}

		/// <summary>
		/// Order matters: Comm must already be Virtual when GetAvailableNodeId reads it, so the
		/// first free virtual node is picked; SetComm skips the alert the Comm setter would show.
		/// First throws InvalidOperationException when no virtual node is free.
		/// </summary>
		public void ReEnable()
		{
			Enabled = true;
			SetComm(ECommType.Virtual);
			Node = GetAvailableNodeId(Comm).First();
		}

		/// <summary>
		/// Leaves every field at its initializer, with Comm at its enum default; the public
		/// constructor differs only by setting Comm.
		/// </summary>
		private AxisSettings() { }

		public AxisSettings(ECommType type)
		{
			mComm = type;
		}

		/// <summary>
		/// A crown axis gets a fixed 0..100. Otherwise the upper limit is 32757 / Increments *
		/// Distance, growing with Distance and shrinking with Increments; the defaults 400 and 1
		/// give 81.8925.
		/// </summary>
		public System.Tuple<double, double> GetBacklashCompensationRange()
		{
			if (IsCrownAxis)
				return System.Tuple.Create<double, double>(0, 100); 
			return System.Tuple.Create<double, double>(0, 32757 / Increments * Distance);
		}

		/// <summary>
		/// The limits follow the current NegLimit and PosLimit, so editing either moves the allowed
		/// ParkPos range; the defaults give -10000..10000.
		/// </summary>
		public System.Tuple<double, double> GetParkPosRange()
		{
			return System.Tuple.Create(NegLimit, PosLimit);
		}

		/// <summary>
		/// ReferenceSearchSpeed is a percentage of Velocity: the defaults, 10% of 10, give 1.
		/// </summary>
		public double GetRefSearchSpeed() { return ReferenceSearchSpeed / 100 * Velocity; }
		/// <summary>
		/// Divides the reference search speed by Acceleration, 1 / 100 = 0.01 with the defaults;
		/// the Range on Acceleration starts at 1.
		/// </summary>
		public double GetHomingAcceleration() { return GetRefSearchSpeed() / Acceleration; }

		/// <summary>
		/// Passes the current Node so the node this axis holds stays among the choices.
		/// </summary>
		public List<ENodeId> GetNodeValues()
		{
			return GetAvailableNodeId(Comm, Node);
		}

		/// <summary>
		/// Tells whether the setting or command with this name applies to this axis. The IsRam test
		/// runs first and allows only seven names; a handwheel axis allows only four.
		/// </summary>
		public bool Filter(string name)
		{
			if (this.IsRam())
			{
				return (name == "Node"
						|| name == "Comm"
						|| name == "HardwareLimitEnabled"
						|| name == "HomeOffset"
						|| name == "ReferenceSwitch"
						|| name == "HomingSequence"
						|| name == "HomingDirection"
						);
			}
			else if (HandWheel)
				return (name == "Increments"
						|| name == "Comm"
						|| name == "Node"
						|| name == "AxisCountDirection"
						);

			// For other axes the gains need a Physical or Magellan comm, MinSpacing only Z1,
			// Compensation a name starting with X, ParkPos an RG station axis, the limit,
			// distance, velocity-percent and tolerance settings a non-crown axis; any unlisted
			// name returns true.
			return name switch
			{
				"PGain" or "IGain" or "FeedForwardSpeedGain" => Comm == ECommType.Physical || Comm == ECommType.Magellan,
				"MinSpacing" => Name == "Z1",
				"Compensation" => Name.StartsWithIC("X"),
				"PosLimit" or "NegLimit" or "Distance" or
				"ReverseVelocity" or "ForwardVelocity" or "JogSmallVelocity" or
				"JogBigVelocity" or "PositionTolerance" => !IsCrownAxis,
				"ParkPos" => IsRGStationAxes,
				_ => true,
			};
		}

		/// <summary>
		/// For SheetSupport and Rotary axes the length-tagged limit, distance, offset and tolerance
		/// settings switch to the shared AngleAttribute, and Velocity to AngularVelocity for
		/// SheetSupport or RotationalSpeedInRPS for Rotary; any other name or axis type gives null.
		/// </summary>
		public MeasureAttribute GetMeasure(string name)
		{
			var axt = this.AxisType();
			if (axt == EAxis.SheetSupport || axt == EAxis.Rotary)
			{
				return name switch
				{
					"PosLimit" or "NegLimit" or "Distance" or "HomeOffset" or "PositionTolerance" => AngleAttribute.It,
					"Velocity" => axt == EAxis.SheetSupport ? AngularVelocityAttribute.It : RotationalSpeedInRPSAttribute.It,
					_ => null,
				};
			}
			else
				return null;
		}

		/// <summary>
		/// True when the axis is disabled or RUtils.Brake.IsManual reports its name.
		/// </summary>
		public bool SkipinUI() => !Enabled || RUtils.Brake.IsManual(Name);
		internal double _analogOffsetVoltage;

		/// <summary>
		/// Compares Id with the id Axis.GetID returns for CROWN; it decides the backlash range and
		/// several Filter results.
		/// </summary>
		bool IsCrownAxis => Id == Axis.GetID("CROWN");

		public override string ToString() => Name;

		/// <summary>
		/// These flags test only Name: IsBGYAxis is true for names starting with X, IsBGXAxis for
		/// Z, and IsBGAxis also for R.
		/// </summary>
		internal bool IsBGAxis => IsBGXAxis || Name.StartsWithIC("R") || IsBGYAxis;
		internal bool IsBGYAxis => Name.StartsWithIC("X");
		internal bool IsBGXAxis => Name.StartsWithIC("Z");
		/// <summary>
		/// Only FL1 and FR1 qualify, and Filter returns true for ParkPos on these axes alone.
		/// </summary>
		internal bool IsRGStationAxes => Name.EqualsIC("FL1") || Name.EqualsIC("FR1");
	}
}
