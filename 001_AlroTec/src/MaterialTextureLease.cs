/*
 * Keeps every texture on a material that is a cache copy alive, taking one NeutralTextureCache
 * lease per texture property. Textures the cache did not create give null and are skipped. Dispose
 * releases all leases, after which those copies can go idle or be destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    internal sealed class MaterialTextureLease : IDisposable
    {
        private readonly List<IDisposable> _leases = new List<IDisposable>();

        internal MaterialTextureLease(Material material)
        {
            if (material == null) return;
            foreach (string property in material.GetTexturePropertyNames())
            {
                IDisposable lease = NeutralTextureCache.Retain(material.GetTexture(property));
                if (lease != null) _leases.Add(lease);
            }
        }

        public void Dispose()
        {
            foreach (IDisposable lease in _leases) lease.Dispose();
            // Clearing the list makes a second Dispose a no-op.
            _leases.Clear();
        }
    }
}
