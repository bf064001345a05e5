// Stand-in for Wwise's AkSoundEngine / AKRESULT (banks accepted, each posted event logged; no audio) — not Audiokinetic's code.
using System;
using System.Collections.Generic;

public static partial class AkSoundEngine
{
    // Every posted event as "<eventName> on <go name>", in order.
    public static readonly List<string> PostedEvents = new List<string>();
    static uint nextPlayingId = 1;

    public static uint PostEvent(string eventName, UnityEngine.GameObject gameObject) => Post(eventName, gameObject);

    static uint Post(string eventName, UnityEngine.GameObject go)
    {
        string line = eventName + " on " + GoName(go);
        PostedEvents.Add(line);
        Console.Out.WriteLine("[Sound] " + line);
        return nextPlayingId++;
    }

    static string GoName(UnityEngine.GameObject go) => go ? go.name : "null";
}
