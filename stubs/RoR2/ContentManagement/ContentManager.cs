// Stand-in for RoR2.ContentManagement (ContentManager, content pack providers and their async args) — not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace RoR2.ContentManagement
{
    public partial interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public partial class ProgressArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) { progress = value; }
    }

    public partial class LoadStaticContentAsyncArgs : ProgressArgs { }

    public partial class GetContentPackAsyncArgs : ProgressArgs
    {
        public ContentPack output = new ContentPack();
    }

    public partial class FinalizeAsyncArgs : ProgressArgs
    {
        public ReadOnlyContentPack[] peerLoadInfos = new ReadOnlyContentPack[0];
        public ContentPack finalContentPack;
    }

    public partial struct ReadOnlyContentPack
    {
        /// <summary>
        /// The body is empty, so the source pack is dropped. In the game a ReadOnlyContentPack
        /// wraps the given ContentPack for read access. Here the peerLoadInfos handed to
        /// FinalizeAsync expose nothing of the other packs.
        /// </summary>
        public ReadOnlyContentPack(ContentPack src) { }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        // Packs produced by the providers, in load order (the vanilla pack first).
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();
        public static readonly List<IContentPackProvider> providers = new List<IContentPackProvider>();
        public static bool loaded { get; private set; }

        public static SceneDef[] sceneDefs { get; private set; } = new SceneDef[0];
        public static BuffDef[] buffDefs { get; private set; } = new BuffDef[0];
        public static UnityEngine.GameObject[] bodyPrefabs { get; private set; } = new UnityEngine.GameObject[0];

        // Collects the providers (the game's own first) and runs each one's three stages to the end, the game's plain loading order.
        public static void LoadAll(params IContentPackProvider[] builtIn)
        {
            if (loaded) return;
            providers.Clear();
            allLoadedContentPacks.Clear();
            if (builtIn != null) foreach (var p in builtIn) if (p != null) providers.Add(p);
            collectContentPackProviders?.Invoke(p => { if (p != null) providers.Add(p); });
            var packs = new List<ContentPack>();
            foreach (var p in providers)
            {
                var a = new LoadStaticContentAsyncArgs();
                Drain(p.LoadStaticContentAsync(a));
            }
            foreach (var p in providers)
            {
                var a = new GetContentPackAsyncArgs();
                a.output.identifier = p.identifier;
                Drain(p.GenerateContentPackAsync(a));
                packs.Add(a.output);
            }
            var peers = packs.ConvertAll(x => new ReadOnlyContentPack(x)).ToArray();
            for (int i = 0; i < providers.Count; i++)
            {
                var a = new FinalizeAsyncArgs { peerLoadInfos = peers, finalContentPack = packs[i] };
                Drain(providers[i].FinalizeAsync(a));
            }
            allLoadedContentPacks.AddRange(packs);
            var scenes = new List<SceneDef>();
            var buffs = new List<BuffDef>();
            var bodies = new List<UnityEngine.GameObject>();
            foreach (var pack in allLoadedContentPacks)
            {
                scenes.AddRange(pack.sceneDefs);
                buffs.AddRange(pack.buffDefs);
                bodies.AddRange(pack.bodyPrefabs);
            }
            sceneDefs = scenes.ToArray();
            buffDefs = buffs.ToArray();
            bodyPrefabs = bodies.ToArray();
            loaded = true;
        }

        // Runs an enumerator (and any nested enumerators it yields) to its end.
        static void Drain(IEnumerator e)
        {
            if (e == null) return;
            var stack = new Stack<IEnumerator>();
            stack.Push(e);
            int guard = 0;
            while (stack.Count > 0 && guard++ < 1000000)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}
