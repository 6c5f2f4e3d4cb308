// Stand-in of the engine's AssetBundle. There are no bundle files: LoadFrom* gives an empty bundle
// named after its source (null for a missing file), and the assets are the ones added to it in code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        /// <summary>The bundle's assets (host and game stand-ins add them).</summary>
        public readonly List<Object> Assets = new List<Object>();

        private static AssetBundle Open(string name) { return new AssetBundle { name = name }; }
        /// <summary>
        /// Each *Async loader returns a request that is already finished, whereas in Unity the load
        /// completes over later frames and isDone starts out false.
        /// </summary>
        private static AssetBundleCreateRequest Done(AssetBundle bundle)
        {
            var r = new AssetBundleCreateRequest { m_Bundle = bundle };
            r.Finish();
            return r;
        }

        private static AssetBundle FromFile(string path) { return File.Exists(path) ? Open(Path.GetFileName(path)) : null; }
        /// <summary>
        /// Any non-empty byte array yields a bundle because the bytes are never read; Unity parses
        /// them and returns null for data that is not a bundle.
        /// </summary>
        private static AssetBundle FromMemory(byte[] binary) { return binary != null && binary.Length > 0 ? Open("memory") : null; }
        private static AssetBundle FromStream(Stream stream) { return stream != null ? Open("stream") : null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path) { return FromFile(path); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromMemory(byte[] binary) { return FromMemory(binary); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream) { return FromStream(stream); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) { return Done(FromFile(path)); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) { return Done(FromMemory(binary)); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) { return Done(FromStream(stream)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Object LoadAsset(string name, Type type) { Object[] found = Find(name, type); return found.Length > 0 ? found[0] : null; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Object[] LoadAllAssets(Type type) { return Find(null, type); }
        private Object[] Find(string name, Type type)
        {
            return Assets.FindAll(o => IsAlive(o) && type.IsInstanceOfType(o) && (name == null || string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase))).ToArray();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Object[] LoadAssetWithSubAssets(string name, Type type) { return Find(name, type); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AssetBundleRequest LoadAssetAsync(string name, Type type) { Object[] f = Find(name, type); return AssetBundleRequest.Done(f.Length > 0 ? new[] { f[0] } : f); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AssetBundleRequest LoadAllAssetsAsync(Type type) { return AssetBundleRequest.Done(Find(null, type)); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AssetBundleRequest LoadAssetWithSubAssetsAsync(string name, Type type) { return AssetBundleRequest.Done(Find(name, type)); }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in Assets) if (IsAlive(o)) DestroyImmediate(o);
            DestroyImmediate(this);
        }
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundle m_Bundle;
        public AssetBundle assetBundle { get { return m_Bundle; } }
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        private Object[] m_Assets = new Object[0];
        internal static AssetBundleRequest Done(Object[] assets)
        {
            var r = new AssetBundleRequest { m_Assets = assets };
            r.Finish();
            return r;
        }
        public Object asset { get { return m_Assets.Length > 0 ? m_Assets[0] : null; } }
        public Object[] allAssets { get { return m_Assets; } }
    }
}
