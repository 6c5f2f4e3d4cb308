// Stand-in of the game's units in battle.
using UnityEngine;

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
    }
}
