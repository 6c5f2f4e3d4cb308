using System;
using UnityEngine;

namespace AlroTec
{
    public interface IRuntimeObjectCopy : IDisposable
    {
        GameObject Spawn(Vector3 position, Quaternion rotation);
    }

    public interface IRuntimeObjectCopySource : IRuntimeObjectResourceOwner, IDisposable
    {
        /// <summary>
        /// Each captured copy is separately disposable, apart from its source.
        /// </summary>
        IRuntimeObjectCopy CaptureCopy();
    }
}
