/*
 * Looks up display text for PLC message keys, falling back to the key itself, and classifies hint
 * keys by message type. One shared instance is built lazily under a lock. Its constructor fills a
 * single key-to-text dictionary from data files and resources in a fixed order, so later sources
 * overwrite earlier ones. The hint-type table is read separately on first use. A language change
 * drops the instance, so the next lookup rebuilds everything for the new language.
 */
using System.IO;
using System.Linq;

namespace RightAngle;


internal class PLCMsg
{
    private static readonly object sLockObj = new();
    private static PLCMsg? sIt;

    /// <summary>
    /// Gets error message from plc message table
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static string GetErrorMessage(string key) =>
        (It.mMessages.TryGetValue(key, out var val) && !val.IsBlank()) ? val : key;

    /// <summary>
    /// Gets message type and message from id
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static (EMessage type, string message) GetHintMessage(string key)
    {
        // Text and type are looked up separately, so a key that has a hint type but no text still
        // returns the key itself as its message.
        var msg = GetErrorMessage(key);
        if (It.HintsType.TryGetValue(key, out var type))
            return (type, msg);
        // Keys absent from the hint table default to Information.
        return (EMessage.Information, msg);
    }

    #region Private Fields

    /// <summary>
    /// Keys are stored after Unquote. A key found in several sources keeps the value from the last
    /// one loaded.
    /// </summary>
    private readonly Dictionary<string, string> mMessages = new();
    private Dictionary<string, EMessage>? mHintsType = null;

    #endregion

    private PLCMsg()
    {
        // load the messages in UI thread
        RA.UIExec(LoadMessages);
    }

    /// <summary>
    /// Parsed once per instance from lines of the form key,number. Lines with any other comma count
    /// or a non-integer second field are skipped, and the number is cast directly to EMessage.
    /// </summary>
    private Dictionary<string, EMessage> HintsType
    {
        get
        {
            if (mHintsType is null)
            {
                mHintsType = new();
                foreach (var line in ResUtils.OpenRead("Comm/Hints.txt").ReadAllLines())
                {
                    var parts = line.Split(',');
                    if (parts.Length == 2 && int.TryParse(parts[1], out var res))
                    {
                        mHintsType[parts[0]] = (EMessage)res;
                    }
                }
            }
            return mHintsType;
        }
    }

    private void LoadMessages()
    {
        void PopulateMsg(string fileName)
        {
            if (File.Exists(fileName))
                PopulateMessage(fileName, true);
        }

        // Always load default messages first from messages.txt
        var fileName = RA.DataFile("messages.txt");
        // messages.txt and its language variant are read from disk by absolute path and silently
        // skipped when absent, while the Lang tables come from resources.
        PopulateMsg(fileName);

        // Once messages.txt is loaded, language specific message is loaded.
        // Load messages per language
        if (ShouldTranslate)
        {
            fileName = RA.DataFile($"messages_{UILib.Language}.txt");
            PopulateMsg(fileName);
        }

        // For each table the base resource loads before the copy in the language folder, so
        // translated entries replace base ones key by key.
        var plcErrWarn = new string[] { "NCRError.txt", "SPSError.txt", "Hints.txt" };
        foreach (var json in plcErrWarn)
        {
            PopulateMessage(System.IO.Path.Combine("Lang", json), false);
            if (ShouldTranslate)
            {
                var p = System.IO.Path.Combine("Lang", UILib.Language.ToString(), json);
                if (ResUtils.Exists(p))
                    PopulateMessage(p, false);
            }
        }

        PLog.OutL(ELog.Info, "Message loaded {0}", mMessages.Count);
        // reload the messages when Language is changed
        // subscribe to object's property changed event
        UILib.PWatch(OnPropChanged);
    }

    private bool ShouldTranslate
    {
        get
        {
            var l = UILib.Language;
            // EN and UP use only the base files.
            return l != ELangCode.EN && l != ELangCode.UP;
        }
    }

    /// <summary>
    /// Only clears the shared reference. The next call through It builds a fresh instance that
    /// reloads every source for the new language.
    /// </summary>
    private void OnPropChanged(object _, ERAProp prop)
    {
        if (prop == ERAProp.Language)
            sIt = null;
    }

    private void PopulateMessage(string filename, bool absolutePath = false)
    {
        try
        {
            // Only a missing resource is ignored here; other read errors propagate to the caller.
            using var stream = absolutePath ? File.OpenRead(filename) : ResUtils.OpenRead(filename);
            var lines = stream.ReadAllLines();
            foreach (var line in lines)
            {
                var parts = line.Split(',');
                if (parts.Length >= 2)
                {
                    var key = parts[0].Unquote();
                    // Fields after the first are re-joined with commas before Unquote, so the line
                    // E1,Pump, low stores the whole text Pump, low under key E1. Lines with no
                    // comma are ignored.
                    mMessages[key] = string.Join(",", parts.Skip(1)).Unquote();
                }
            }
        }
        catch (ResourceNotFoundException)
        {
            // ignore message is the file doesn't exists.
        }
    }

    private static PLCMsg It
    {
        get
        {
            // The lock makes concurrent first callers share one instance.
            lock (sLockObj)
                return sIt ??= new PLCMsg();
        }
    }
}
