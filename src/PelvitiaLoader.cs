using System;
using System.Collections;
using System.Diagnostics;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DorroRa {

/// <summary>
/// Drives the village load as a frame-budgeted coroutine and shows the Pelvitia
/// splash while it runs. Each frame runs the routine until it yields
/// <see cref="FrameToken"/> or has used about <see cref="BudgetMs"/>, so the
/// splash and the game stay responsive during the load.
/// </summary>
public sealed class PelvitiaLoader : MonoBehaviour {
    public static PelvitiaLoader Current;
    /// <summary>
    /// Unity's overloaded bool check makes this false once the loader object is destroyed.
    /// </summary>
    public static bool Active => Current && !Current.done;
    public bool Done => done;

    // Live for the whole load so any code can surface *what is being built
    // right now* on the splash.
    public static string Phase = "", Detail = "";

    /// <summary>
    /// Time per frame, in milliseconds, the routine may run before yielding to rendering.
    /// </summary>
    public static float BudgetMs = 40f;
    static readonly Stopwatch frame = new Stopwatch();
    public static readonly object FrameToken = new object();

    public static void Status(string p, string d = "") { Phase = p; Detail = d; }

    /// <summary>
    /// Checked only between steps, so a single long step can still overrun the budget.
    /// </summary>
    public static bool OverBudget => frame.Elapsed.TotalMilliseconds > BudgetMs;

    // Splash widgets: title, current phase and detail line on a full-screen canvas.
    Text title, phase, detail;
    GameObject ui;

    public static PelvitiaLoader Run(IEnumerator r) {
        var go = new GameObject("PelvitiaLoader");
        DontDestroyOnLoad(go);
        var l = go.AddComponent<PelvitiaLoader>();
        l.routine = r;
        l.started = Time.realtimeSinceStartup;
        l.startFrame = Time.frameCount;
        Current = l;
        l.MakeUi();
        Phase = "Pelvitia: starting";
        Detail = "";
        return l;
    }

    IEnumerator routine;
    bool done;
    float started;
    int lingerFrames;
    /// <summary>
    /// Set by Run when the load starts, so the frame count in the finish log covers the whole
    /// load.
    /// </summary>
    int startFrame;

    void Update() {
        if (done) {
            // linger a couple of frames, then out of the way
            if (++lingerFrames > 2 && ui) {
                Destroy(ui);
                Destroy(gameObject);
            }
            return;
        }
        frame.Reset();
        frame.Start();
        try {
            bool more = true;
            // Steps the routine repeatedly within one frame; a yielded FrameToken ends the frame
            // even when time remains.
            while (more) {
                more = routine.MoveNext();
                if (!more || routine.Current == FrameToken || OverBudget) break;
            }
            if (!more) Finish(null);
        } catch (Exception e) {
            // An exception ends the load the same way as completion, so the splash still closes.
            Finish(e);
        }
        Refresh();
    }

    void Finish(Exception e) {
        if (e != null) {
            UnityEngine.Debug.LogError("PELVITIA load routine failed: " + e);
            PelvitiaPlugin.Log("LOADER failed " + e.Message);
        }
        done = true;
        PelvitiaTime.Mark("loader_done", "frames=" + (Time.frameCount - startFrame) + " wall=" + (Time.realtimeSinceStartup - started).ToString("0.00") + "s");
        Phase = "Pelvitia: entering the village";
        Detail = "";
        Refresh();
    }

    void MakeUi() {
        ui = new GameObject("PelvitiaLoadingUI");
        DontDestroyOnLoad(ui);

        var canvas = ui.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A very high sorting order keeps the splash above other overlay canvases.
        canvas.sortingOrder = 32000;
        var cs = ui.AddComponent<CanvasScaler>();
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = new Vector2(1920, 1080);
        // Matching on height scales text by screen height alone.
        cs.matchWidthOrHeight = 1f;

        var bg = new GameObject("bg").AddComponent<Image>();
        bg.transform.SetParent(ui.transform, false);
        bg.color = new Color(0.03f, 0.05f, 0.04f, 1f);
        var rt = bg.rectTransform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        Font f = null;
        // Each built-in font name may not exist in a given Unity version, so both are tried and
        // failures swallowed.
        try { f = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
        if (!f) try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }

        title = MakeText("title", f, 54, new Color(0.93f, 0.86f, 0.62f), new Vector2(0f, 70f));
        title.text = "PELVITIA  -  The Hidden Leaf Village";
        phase = MakeText("phase", f, 34, new Color(0.90f, 0.92f, 0.90f), new Vector2(0f, -10f));
        detail = MakeText("detail", f, 26, new Color(0.62f, 0.70f, 0.64f), new Vector2(0f, -60f));
        Refresh();
    }

    Text MakeText(string n, Font f, int size, Color col, Vector2 pos) {
        var t = new GameObject(n).AddComponent<Text>();
        t.transform.SetParent(ui.transform, false);
        t.font = f;
        t.fontSize = size;
        t.color = col;
        t.alignment = TextAnchor.MiddleCenter;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        var r = t.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.sizeDelta = new Vector2(1600f, 60f);
        r.anchoredPosition = pos;
        return t;
    }

    void Refresh() {
        // Finish can call this before the widgets exist; without them there is nothing to update.
        if (!phase) return;
        phase.text = Phase;
        detail.text = (Detail.Length > 0 ? Detail + "     " : "") + (Time.realtimeSinceStartup - started).ToString("0.0") + " s";
    }
}
}
