// Stand-in of another plugin's grab-throw skill. Its slam damage grows with both units' max
// health; the extras' throw-damage clamp caps those reads. The host's armies have no unit of that
// plugin, so the first Red unit learns the skill when [Battle] FirstRedUnitLearns is on.
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace WeaponNodePack
{
    [BepInPlugin("test.grabthrow", "Grab throw", "1.0.0")]
    public class GrabThrowPlugin : BaseUnityPlugin
    {
        private bool m_Given;
        private BepInEx.Configuration.ConfigEntry<bool> m_FirstRed;

        private void Awake() { m_FirstRed = Config.Bind("Battle", "FirstRedUnitLearns", false, "The first Red unit of a battle learns the grab-throw skill."); }

        /// <summary>The first Red unit of a battle learns the skill.</summary>
        private void Update()
        {
            if (m_Given || !m_FirstRed.Value) return;
            foreach (Unit unit in FindObjectsOfType<Unit>())
                if (unit.Team == Team.Red && unit.data != null) { unit.gameObject.AddComponent<GrabThrow>(); m_Given = true; return; }
        }
    }

    /// <summary>Half a second into the battle the unit grabs its target and slams it down once.</summary>
    public class GrabThrow : MonoBehaviour
    {
        private float m_Wait = 0.5f;

        private void Update()
        {
            Unit me = GetComponent<Unit>();
            if (m_Wait <= 0f || (m_Wait -= Time.deltaTime) > 0f || me.data.targetData == null) return;
            Slam(me, me.data.targetData.unit);
        }

        private void Slam(Unit thrower, Unit target)
        {
            float damage = (thrower.data.maxHealth + target.data.maxHealth) * 0.5f;
            target.data.healthHandler.TakeDamage(damage, Vector3.down, thrower, DamageType.Default);
            Debug.Log("Grab throw: " + thrower.name + " slams " + target.name + " (" + target.Team + ") for " + damage);
        }
    }
}
