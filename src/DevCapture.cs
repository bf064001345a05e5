/*
 * Records the spot the local player stands on when the configured key is pressed or Trigger is
 * set. Tick polls the key and hands off to Capture. Capture reads the foot position and camera yaw
 * and pitch, and asks Locations for the three nearest entries and the grid cell. It saves a
 * screenshot and a JSON file that share one stamp in the capture folder, appends a line to
 * captures.txt, copies that line to the clipboard and posts a chat notice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace DorroRa;

// On the capture key: record the exact spot the player is standing - position, yaw/pitch,
// the nearest named locations and a screenshot - to the capture folder, and append one
// line to captures.txt.
public static class DevCapture
{
    /// <summary>
    /// Most recent capture line; empty until a capture gets as far as formatting it.
    /// </summary>
    public static string LastLine = "";
    /// <summary>
    /// Setting this makes the next Tick capture once without the key.
    /// </summary>
    public static bool Trigger;

    public static void Tick()
    {
        if (!PelvitiaPlugin.LocationCapture.Value) return;
        bool pressed = false;
        // An exception from the key read is swallowed and counts as not pressed.
        try { pressed = Input.GetKeyDown(PelvitiaPlugin.LocationCaptureKey.Value); } catch { }
        if (!pressed && !Trigger) return;
        // Cleared before capturing, so a capture that throws is not retried on every later Tick.
        Trigger = false;
        try { Capture(); } catch (Exception e) { PelvitiaPlugin.Log("CAPTURE failed " + e); }
    }

    private static string Folder()
    {
        string dir = PelvitiaPlugin.CaptureFolder.Value;
        // Without a configured folder, Captures goes in the parent of the directory that holds the
        // BepInEx root.
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(BepInEx.Paths.BepInExRootPath)), "Captures");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void Capture()
    {
        LocalUser user = LocalUserManager.GetFirstLocalUser();
        CharacterBody body = user?.cachedBody;
        if (!body) return;

        Vector3 p = body.footPosition;
        CameraRigController rig = user.cameraRigController;
        Camera cam = rig ? rig.sceneCam : Camera.main;
        float yaw = cam ? cam.transform.eulerAngles.y : 0f;
        // Euler x runs 0 to 360, with positive tilting down; DeltaAngle maps it to -180..180 and
        // the sign flip makes looking up positive, so x = 350 gives -10 and pitch 10.
        float pitch = cam ? -Mathf.DeltaAngle(0f, cam.transform.eulerAngles.x) : 0f;

        List<KeyValuePair<Loc, float>> near = Locations.Nearest(p, 3);
        string cell = Locations.GridCell(p.x, p.z);
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string dir = Folder();
        // A second capture within the same second gets a numbered stamp instead of overwriting the first.
        for (int n = 2, len = stamp.Length; File.Exists(Path.Combine(dir, "cap_" + stamp + ".json")); n++) stamp = stamp.Substring(0, len) + "_" + n;
        // Only the .json name is checked for a clash, and the screenshot takes whatever stamp the
        // loop settled on; a third capture in one second ends in _3.
        string shot = "cap_" + stamp + ".png";

        ScreenCapture.CaptureScreenshot(Path.Combine(dir, shot));

        // Invariant culture keeps '.' as the decimal mark, so the text line and JSON read the same
        // on any locale.
        CultureInfo ci = CultureInfo.InvariantCulture;
        LastLine = "PELVITIA-LOC " + cell + " x=" + p.x.ToString("0.0", ci) + " y=" + p.y.ToString("0.0", ci) +
                   " z=" + p.z.ToString("0.0", ci) + " yaw=" + yaw.ToString("0", ci) + " pitch=" + pitch.ToString("0", ci) +
                   " near=" + string.Join(",", near.Select(n => n.Key.id + "(" + n.Value.ToString("0", ci) + "m)")) +
                   " shot=" + shot;

        File.AppendAllText(Path.Combine(dir, "captures.txt"), DateTime.Now.ToString("s") + " " + LastLine + Environment.NewLine);
        // per-shot metadata next to the screenshot
        string meta = "{\"time\":\"" + DateTime.Now.ToString("s") + "\",\"cell\":\"" + cell + "\",\"x\":" +
                      p.x.ToString("0.00", ci) + ",\"y\":" + p.y.ToString("0.00", ci) + ",\"z\":" + p.z.ToString("0.00", ci) +
                      ",\"yaw\":" + yaw.ToString("0.0", ci) + ",\"pitch\":" + pitch.ToString("0.0", ci) +
                      ",\"nearest\":[" + string.Join(",", near.Select(n => "{\"id\":\"" + n.Key.id + "\",\"name\":\"" + n.Key.name.Replace("\"", "'") + "\",\"m\":" + n.Value.ToString("0.0", ci) + "}")) +
                      "],\"screenshot\":\"" + shot + "\"}";
        File.WriteAllText(Path.Combine(dir, "cap_" + stamp + ".json"), meta);
        GUIUtility.systemCopyBuffer = LastLine;
        Chat.AddMessage("<color=#9f9>Location captured</color> " + cell + " " + (near.Count > 0 ? near[0].Key.id : "") + " (copied to clipboard)");
        PelvitiaPlugin.Log("CAPTURE " + LastLine + " folder=" + dir);
    }
}
