// Stand-in for EnterpriseRA (outside library): the licence engine Permit. It is a licence service, so it always refuses:
// no permit is valid, no feature is licensed, registration and update fail, and nothing can make it pass.
namespace EnterpriseRA;

/// <summary>Features a licence can grant.</summary>
public enum EFeature
{
    Base, Contour, Align, Pattern, EditPos, MachineCtrl, QuickSetup, Recipe, ClipBoard, TestCut, MPC, Floating,
    MachinedFilter, PPFilter, Press, Simulation, EPB, SheetSupport, Handwheel, Automation, Automation_v2, Tandem,
    EF_OCBMeasurements, EF_BarcodeInput, Import3DFile, RTDeflectionMethod, SingleAxialBG,
}

/// <summary>Why the last licence operation failed.</summary>
public enum EPermitError
{
    None,
    FutureTime,
    NoLicenceService,
}

/// <summary>The licence of this installation; the stand-in has no licence service behind it.</summary>
public static class Permit
{
    public static bool IsValid => false;

    public static bool IsFeatureValid(EFeature feature) => false;

    public static bool IsFloating => false;

    /// <summary>No licence, so no expiry date.</summary>
    public static DateTime ExpiryDate => DateTime.MinValue;

    public static string LicensedTo => null;

    public static string SerialKey => "";

    public static EPermitError LastError { get; private set; } = EPermitError.None;

    /// <summary>The local licence file.</summary>
    public static string RAFlie => Path.Combine(AppContext.BaseDirectory, "permit.lic");

    /// <summary>Registration needs the licence service: it is refused.</summary>
    public static bool Register(string licensedTo, string serialKey)
    {
        LastError = EPermitError.NoLicenceService;
        return false;
    }

    /// <summary>Activating (release false) or releasing (release true) needs the licence service: it fails.</summary>
    public static Task<bool> Update(bool release)
    {
        LastError = EPermitError.NoLicenceService;
        return Task.FromResult(false);
    }
}
