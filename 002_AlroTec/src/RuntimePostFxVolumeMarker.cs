/*
 * Declares an empty MonoBehaviour whose only content is its type.
 */
using UnityEngine;

namespace AlroTec
{
    public class RuntimePostFxVolumeMarker : MonoBehaviour
    {
    }
}
