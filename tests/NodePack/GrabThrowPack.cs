// Test input for J24: another plugin's grab-throw skill. Its slam damage grows with both units' max
// health; the extras' throw-damage clamp caps those reads.
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace WeaponNodePack
{
    [BepInPlugin("test.grabthrow", "Grab throw", "1.0.0")]
    public class GrabThrowPlugin : BaseUnityPlugin
    {
        private bool m_Given;

        /// <summary>The first Red unit of a battle learns the skill.</summary>
        private void Update()
        {
            if (m_Given) return;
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
