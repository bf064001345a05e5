using System;
using System.IO;
using R2API;
using RoR2;

namespace DorroRa
{
    /// <summary>
    /// The discoveries' voice lines: the plug-in's sound bank, loaded beside the DLL through the
    /// R2API sound module, and one Wwise event per line, posted on the speaking body.
    /// </summary>
    public static class EggVoice
    {
        public const string Bank = "Pelvitia05.bnk";
        public static bool Loaded;
        public static bool MadaraDismiss;
        public static bool MadaraLine;

        public static void LoadBank()
        {
            string path = Path.Combine(PelvitiaPlugin.AssetDir, Bank);
            if (!File.Exists(path)) { PelvitiaPlugin.Log("VOICE bank missing " + path); return; }
            SoundAPI.SoundBanks.Add(File.ReadAllBytes(path));
            Loaded = true;
            PelvitiaPlugin.Log("VOICE bank loaded " + path);
        }

        /// <summary>Posts the line's event (Play_Pelvitia05_&lt;key&gt;) on the body.</summary>
        public static void Play(string key, CharacterBody body)
        {
            if (!Loaded || !body) return;
            uint id = AkSoundEngine.PostEvent("Play_Pelvitia05_" + key, body.gameObject);
            EggNet.Log("VOICE " + key + " on " + EggNet.BodyName(body) + (id == 0 ? " (not posted)" : ""));
        }
    }
}
