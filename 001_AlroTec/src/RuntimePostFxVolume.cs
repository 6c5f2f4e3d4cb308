/*
 * A sealed volume type that adds nothing to RuntimePostFxVolumeMarker.
 */
using UnityEngine;

namespace AlroTec
{
    public sealed class RuntimePostFxVolume : RuntimePostFxVolumeMarker
    {
    }
}
