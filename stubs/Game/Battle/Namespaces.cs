// Stand-in of game namespaces the project imports but whose types it does not use by name; each
// holds one small type so that the namespace exists in the assembly.
namespace Landfall.TABS.Weapon
{
    /// <summary>Weapon categories.</summary>
    public enum WeaponCategory { Melee, Range, Shield }
}

namespace Landfall.TABS.AbilityComponent
{
    /// <summary>Base of the components an ability puts on a unit.</summary>
    public class AbilityComponentBase : UnityEngine.MonoBehaviour { }
}

namespace Landfall.TABS.FogOfWar
{
    /// <summary>Whether a unit can be seen by the other team.</summary>
    public class FogOfWarVisibility : UnityEngine.MonoBehaviour { public bool visible = true; }
}

namespace Landfall.TABS.AI.ComponentExecutors
{
    /// <summary>Runs the AI components of the units each step.</summary>
    public abstract class ComponentExecutor { }
}

namespace Landfall.TABS.AI.Compass
{
    /// <summary>Directions the AI steers by.</summary>
    public enum CompassDirection { Forward, Back, Left, Right }
}

namespace Landfall.TABS.AI.Actions
{
    /// <summary>Base of the actions the AI can take.</summary>
    public abstract class AIAction { }
}
