using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One run of the example host in its own load context, so the plug-in, the stand-ins and
    /// their static state start fresh as in a new game process.
    /// </summary>
    public sealed class HostRun
    {
        public readonly dynamic Host;
        public readonly string ConfigDir;
        readonly Isolated ctx;

        public readonly string AssetDir;
        static string bakedNav;

        /// <param name="bakedNav">Start with the node-graph caches of an earlier bake in Assets (baked once per test run).</param>
        /// <param name="after">Go on from that run's plug-in folder and config (a later start of the same install).</param>
        public HostRun(string configDir = null, bool bakedNav = true, HostRun after = null)
        {
            ConfigDir = configDir ?? after?.ConfigDir ?? NewDir();
            // The plug-in writes its caches into Assets, so each run gets its own copy.
            string pluginDir = after != null ? Path.GetDirectoryName(after.AssetDir) : NewDir();
            AssetDir = Path.Combine(pluginDir, "Assets");
            if (after == null) Copy(Path.Combine(AppContext.BaseDirectory, "Assets"), AssetDir);
            if (after == null && bakedNav) Copy(BakedNav(), AssetDir);
            ctx = new Isolated(AppContext.BaseDirectory);
            Host = Activator.CreateInstance(ctx.LoadFromAssemblyName(new AssemblyName("example")).GetType("Example.Host"), ConfigDir, pluginDir);
        }

        static string BakedNav()
        {
            if (bakedNav != null) return bakedNav;
            var first = new HostRun(bakedNav: false).Run("start", "run", "stage pelvitia");
            bakedNav = NewDir();
            Directory.CreateDirectory(bakedNav);
            foreach (var f in Directory.GetFiles(first.AssetDir, "pelvitia_*.*").Where(f => !f.EndsWith(".knp")))
                File.Copy(f, Path.Combine(bakedNav, Path.GetFileName(f)));
            return bakedNav;
        }

        static void Copy(string from, string to)
        {
            foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(f, f.Replace(from, to), true);
        }

        public static string NewDir() => Path.Combine(Path.GetTempPath(), "pelvitia-test-" + Guid.NewGuid().ToString("N"));

        public string ConfigFile => Path.Combine(ConfigDir, "henry.Pelvitia.cfg");

        /// <summary>Writes config lines ("[Section]" and "Key = Value") before the start.</summary>
        public HostRun Config(params string[] lines)
        {
            Directory.CreateDirectory(ConfigDir);
            File.AppendAllLines(ConfigFile, lines);
            return this;
        }

        public HostRun Run(params string[] commands)
        {
            foreach (var c in commands) Host.Exec(c);
            return this;
        }

        public List<string> Lines => (List<string>)Host.Lines;

        public string Line(string contains) => Lines.LastOrDefault(l => l.Contains(contains));

        /// <summary>A type of the stand-ins or of the plug-in, as loaded in this run.</summary>
        public Type Type(string name) =>
            ctx.Assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null) ?? throw new ArgumentException(name);

        public object Static(string type, string member, params object[] args)
        {
            Type t = Type(type);
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            var f = t.GetField(member, all);
            if (f != null) return f.GetValue(null);
            var p = t.GetProperty(member, all);
            if (p != null) return p.GetValue(null);
            return t.GetMethods(all).First(m => m.Name == member && m.GetParameters().Length == args.Length).Invoke(null, args);
        }

        sealed class Isolated : AssemblyLoadContext
        {
            readonly string dir;
            public Isolated(string dir) : base(isCollectible: true) { this.dir = dir; }
            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name != "example" && name.Name != "Stubs" && name.Name != "DorroRa") return null;
                return LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll"));
            }
        }
    }
}
