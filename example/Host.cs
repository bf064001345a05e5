/*
 * Runs the plug-in inside a console program, one text command at a time. Exec strips '#' comments,
 * splits the line into words and sends each command to a method that loads the plug-in, steps
 * frames, changes stages, moves or hurts the player's body, or calls plug-in statics by
 * reflection. Start must run before Call, because Call reads Plugin, and before any command that
 * needs Body. Time moves only through Frames, which steps the engine by FrameTime, and every
 * console write passes through LineTee, so Lines collects each printed line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Does what the game and BepInEx do around the plug-in, one command at a time (the README's
    /// command table). Tests drive the same class.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each frame steps the engine by 0.02 s, so one simulated second is 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;

        public readonly string ConfigDir;
        /// <summary>
        /// Holds each finished output line without its trailing '\r'. Text without a closing '\n'
        /// stays out until a newline arrives.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public Assembly Plugin;
        public BaseUnityPlugin Instance;

        public readonly string PluginPath;

        /// <param name="pluginDir">Where the plug-in's DLL is taken to sit, with its Assets folder (default: beside this program).</param>
        public Host(string configDir, string pluginDir = null)
        {
            ConfigDir = Path.GetFullPath(configDir);
            PluginPath = Path.Combine(pluginDir ?? AppContext.BaseDirectory, "DorroRa.dll");
            Directory.CreateDirectory(ConfigDir);
            // Replaces Console.Out for the whole process. AutoFlush keeps the real console in step
            // with Lines.
            Console.SetOut(new LineTee(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }, Lines));
        }

        public void Exec(string line)
        {
            // A '#' starts a comment anywhere on the line, so "frames 10 # settle" becomes "frames
            // 10 ".
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of it.
            // A blank or comment-only line yields no words and does nothing.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            string[] rest = a.Skip(1).ToArray();
            switch (a[0])
            {
                case "start": Start(); break;
                case "call": Console.WriteLine(Call(rest[0], rest.Skip(1).ToArray())); break;
                case "frames": Frames(int.Parse(rest[0], CultureInfo.InvariantCulture)); break;
                case "wait": Wait(Num(rest[0])); break;
                // The run seed defaults to 1 when no number is given.
                case "run": Run.Begin(rest.Length > 0 ? ulong.Parse(rest[0], CultureInfo.InvariantCulture) : 1UL); break;
                case "body": Run.instance.playerBodyName = rest[0]; break;
                case "stage": Stage(rest[0]); break;
                case "next":
                    // The next scene is picked first so its name can be printed before the stage
                    // changes.
                    Run.instance.PickNextStageSceneFromCurrentSceneDestinations();
                    Console.WriteLine("HOST next stage " + Run.instance.nextStageScene.cachedName);
                    Run.instance.GoToNextStage();
                    Settle();
                    break;
                case "goto": Goto(rest); break;
                case "interact": Interact(rest.Length > 0 ? rest[0] : null); break;
                case "hurt": Hurt(Num(rest[0])); break;
                case "drop": PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex("ItemIndex.Syringe"), Vec(rest, 0), Vector3.up * 5f); break;
                // The key name is matched without regard to case. One frame then runs so the press
                // is seen.
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest[0], true)); Frames(1); break;
                case "status": Console.WriteLine(Status()); break;
                default: throw new ArgumentException("unknown command: " + a[0]);
            }
        }

        /// <summary>BepInEx loads the plug-in; the game loads its content and raises onLoad.</summary>
        public void Start()
        {
            // The assembly is resolved by the name "DorroRa" in Host's load context. PluginPath is
            // passed only to Chainloader.
            Plugin = AssemblyLoadContext.GetLoadContext(typeof(Host).Assembly).LoadFromAssemblyName(new AssemblyName("DorroRa"));
            Instance = Chainloader.Load(Plugin, PluginPath, ConfigDir);
            RoR2Application.Boot();
            Frames(1);
        }

        /// <summary>Calls a public static method of the plug-in (Class.Method) with text arguments.</summary>
        public string Call(string target, params string[] args)
        {
            int dot = target.LastIndexOf('.');
            // The text splits at the last dot, so "EggVoice.Play" gives type DorroRa.EggVoice and
            // method Play. A target with no dot makes Substring throw.
            Type t = Plugin.GetType("DorroRa." + target.Substring(0, dot), true);
            // Picks the first public static method with that name and the same number of
            // parameters. First throws if there is none.
            MethodInfo m = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(x => x.Name == target.Substring(dot + 1) && x.GetParameters().Length == args.Length);
            // A GameObject argument is named (a GameObject's name, or "body" for the player's body).
            object[] values = m.GetParameters().Select((p, i) => p.ParameterType == typeof(GameObject) ? (args[i] == "body" ? Body?.gameObject : GameObject.Find(args[i]))
                : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object r = m.Invoke(null, values);
            // A void method reports "<target> done". Otherwise the result is formatted with the
            // invariant culture.
            return m.ReturnType == typeof(void) ? target + " done" : Convert.ToString(r, CultureInfo.InvariantCulture);
        }

        /// <summary>The network manager changes scene; frames run until the change and the stage start are done.</summary>
        public void Stage(string name)
        {
            RoR2.Networking.NetworkManagerSystem.singleton.ChangeScene(name);
            Settle();
        }

        void Settle()
        {
            // Waits at most 5000 frames (100 s) for the scene change, then at most 2000 frames (40
            // s) for the stage's player body. Running out of frames only ends the wait.
            for (int i = 0; i < 5000 && RoR2.Networking.NetworkManagerSystem.singleton.isChangingScene; i++) Frames(1);
            for (int i = 0; i < 2000 && RoR2.Stage.instance && !RoR2.Stage.instance.playerBody; i++) Frames(1);
            if (Body) Console.WriteLine("HOST " + Body.name + " spawned at " + Body.footPosition.ToString("F1") + " in " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// Null when there is no local user or it has no body yet.
        /// </summary>
        public CharacterBody Body => LocalUserManager.GetFirstLocalUser()?.cachedBody;

        void Goto(string[] a)
        {
            // Three words are read as x y z. One word names a GameObject, whose position is used.
            Vector3 p = a.Length >= 3 ? Vec(a, 0) : GameObject.Find(a[0]).transform.position;
            Body.SetFootPosition(p);
            Frames(1);
        }

        void Interact(string name)
        {
            var interactor = Body.GetComponent<Interactor>();
            GameObject target = name != null ? GameObject.Find(name) : interactor.FindBestInteractableObject();
            // Because of &&, AttemptInteraction runs only when a target was found.
            Console.WriteLine("HOST interact " + (target ? target.name : "nothing in reach") + ": " + (target && interactor.AttemptInteraction(target)));
            Frames(1);
        }

        void Hurt(float fraction)
        {
            var hc = Body.healthComponent;
            // The damage is a share of full health, so "hurt 0.25" on 400 full health deals 100.
            hc.TakeDamage(new DamageInfo { damage = fraction * hc.fullHealth, position = Body.corePosition });
            Frames(1);
        }

        public string Status()
        {
            var b = Body;
            // Returns before reading the health component when there is no body.
            if (!b) return "HOST no body";
            var hc = b.healthComponent;
            // Each active buff prints as its name and stack count, for example "name x3".
            string buffs = string.Join(",", b.activeBuffsList.Select(i => BuffCatalog.GetBuffDef(i).name + "x" + b.GetBuffCount(i)));
            return "HOST status " + b.name + " pos=" + b.footPosition.ToString("F1") + " health=" + hc.health.ToString("F1") + "/" + hc.fullHealth.ToString("F1")
                + " barrier=" + hc.barrier.ToString("F1") + " regen=" + b.regen.ToString("F2") + " moveSpeed=" + b.moveSpeed.ToString("F2") + " buffs=" + buffs;
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Step(FrameTime);
        }

        /// <summary>
        /// Rounds up, so 0.05 s is 2.5 frames, which becomes 3. A wait never falls short.
        /// </summary>
        public void Wait(float seconds) => Frames(Mathf.CeilToInt(seconds / FrameTime));

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static Vector3 Vec(string[] a, int i) => new Vector3(Num(a[i]), Num(a[i + 1]), Num(a[i + 2]));

        /// <summary>Writes through to the console and keeps each line for the caller.</summary>
        sealed class LineTee : TextWriter
        {
            readonly TextWriter inner;
            readonly List<string> lines;
            readonly StringBuilder cur = new StringBuilder();
            public LineTee(TextWriter inner, List<string> lines) { this.inner = inner; this.lines = lines; }
            public override Encoding Encoding => inner.Encoding;
            /// <summary>
            /// TextWriter's other Write overloads come down to this one by default, so every
            /// character passes here once. Lines split on '\n'.
            /// </summary>
            public override void Write(char c)
            {
                inner.Write(c);
                if (c == '\n') { lines.Add(cur.ToString().TrimEnd('\r')); cur.Clear(); }
                else cur.Append(c);
            }
        }
    }
}
