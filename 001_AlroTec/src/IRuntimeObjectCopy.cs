using System;
using UnityEngine;

namespace AlroTec
{
    public interface IRuntimeObjectCopy : IDisposable
    {
        GameObject Spawn(Vector3 position, Quaternion rotation);
    }

    /// <summary>
    /// Owns runtime copies of meshes, materials or textures. They are released with Dispose before
    /// the owning object is destroyed.
    /// </summary>
    public interface IRuntimeObjectResourceOwner : IDisposable
    {
    }

    public interface IRuntimeObjectCopySource : IRuntimeObjectResourceOwner, IDisposable
    {
        /// <summary>
        /// Each captured copy is separately disposable, apart from its source.
        /// </summary>
        IRuntimeObjectCopy CaptureCopy();
    }
}
