// Stand-in for Wwise's AkSoundEngine / AKRESULT (banks accepted, each posted event logged; no audio) — not Audiokinetic's code.
using System;
using System.Collections.Generic;

public enum AKRESULT
{
    AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_PartialSuccess = 3, AK_NotCompatible = 4,
    AK_AlreadyConnected = 5, AK_InvalidFile = 7, AK_InvalidParameter = 31, AK_IDNotFound = 15, AK_BankAlreadyLoaded = 54,
}

public static partial class AkSoundEngine
{
    // Every posted event as "<eventName> on <go name>", in order.
    public static readonly List<string> PostedEvents = new List<string>();
    public static readonly Dictionary<string, uint> LoadedBanks = new Dictionary<string, uint>();
    static uint nextPlayingId = 1;

    // Wwise's short id of a name: 32-bit FNV-1 over the lower-cased name.
    public static uint GetIDFromString(string name)
    {
        uint h = 2166136261;
        foreach (char c in (name ?? "").ToLowerInvariant()) { h *= 16777619; h ^= (byte)c; }
        return h;
    }

    public static uint PostEvent(string eventName, UnityEngine.GameObject gameObject) => Post(eventName, gameObject);
    public static uint PostEvent(string eventName, UnityEngine.GameObject gameObject, uint flags, AkCallbackManager.EventCallback callback, object cookie) => Post(eventName, gameObject);
    public static uint PostEvent(uint eventId, UnityEngine.GameObject gameObject) => Post("#" + eventId, gameObject);

    static uint Post(string eventName, UnityEngine.GameObject go)
    {
        string line = eventName + " on " + GoName(go);
        PostedEvents.Add(line);
        Console.Out.WriteLine("[Sound] " + line);
        return nextPlayingId++;
    }

    static string GoName(UnityEngine.GameObject go) => go ? go.name : "null";

    public static AKRESULT LoadBank(string bankName, out uint bankId)
    {
        bankId = GetIDFromString(bankName);
        if (LoadedBanks.ContainsKey(bankName)) return AKRESULT.AK_BankAlreadyLoaded;
        LoadedBanks[bankName] = bankId;
        Console.Out.WriteLine("[Sound] bank " + bankName + " loaded");
        return AKRESULT.AK_Success;
    }
    public static AKRESULT LoadBank(string bankName, int memPoolId, out uint bankId) => LoadBank(bankName, out bankId);
    public static AKRESULT LoadBank(IntPtr inMemoryBankPtr, uint inMemoryBankSize, out uint bankId)
    {
        bankId = nextPlayingId++;
        LoadedBanks["#mem" + bankId] = bankId;
        Console.Out.WriteLine("[Sound] in-memory bank #" + bankId + " loaded (" + inMemoryBankSize + " bytes)");
        return AKRESULT.AK_Success;
    }
    public static AKRESULT SetRTPCValue(string rtpcName, float value, UnityEngine.GameObject gameObject) => AKRESULT.AK_Success;
    public static AKRESULT SetRTPCValue(string rtpcName, float value) => AKRESULT.AK_Success;
    public static AKRESULT SetState(string stateGroup, string state) => AKRESULT.AK_Success;
    public static AKRESULT StopAll(UnityEngine.GameObject gameObject) => AKRESULT.AK_Success;
    public static AKRESULT StopAll() => AKRESULT.AK_Success;
}

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, int in_type, object in_info);
}

