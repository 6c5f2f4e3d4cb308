// Stand-in of another plugin's weapon part (HiddenUnits' Thor hammer rig). The host's armies have
// no unit of that plugin, so with [Battle] FirstRedUnitWearsHammer on the first Red unit carries the rig
// and wears the extras' Thor Axe damage gear from the optional item pool next to it, scaled as a player would.
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace HiddenUnits
{
    [BepInPlugin("test.hiddenunits", "Hidden units", "1.0.0")]
    public class HiddenUnitsPlugin : BaseUnityPlugin
    {
        private bool m_Given;
        private BepInEx.Configuration.ConfigEntry<bool> m_FirstRed;

        private void Awake() { m_FirstRed = Config.Bind("Battle", "FirstRedUnitWearsHammer", false, "The first Red unit of a battle carries the hammer rig and wears the Thor Axe gear."); }

        /// <summary>The first Red unit of a battle carries the hammer rig and wears the gear (scale 1.5 x 1 x 2, 3 forward).</summary>
        private void Update()
        {
            GameObject gear;
            if (m_Given || !m_FirstRed.Value || !SLMA.UPool.MyPool.Objects.TryGetValue("GearThorAxeDamage", out gear)) return;
            foreach (Unit unit in FindObjectsOfType<Unit>())
            {
                if (unit.Team != Team.Red) continue;
                var hammer = new GameObject("Thor hammer");
                hammer.transform.SetParent(unit.transform, false);
                hammer.AddComponent<HammerBounceRig>();
                GameObject worn = Instantiate(gear, unit.transform);
                worn.transform.localScale = new Vector3(1.5f, 1f, 2f);
                worn.transform.localPosition = new Vector3(0f, 0f, 3f);
                worn.SetActive(true);
                m_Given = true;
                return;
            }
        }
    }

    /// <summary>The hammer's tuning; it reports it once, a second after it is made.</summary>
    public class HammerBounceRig : MonoBehaviour
    {
        public float damage = 40f;
        public float cooldown = 2f;
        public float impactForce = 500f;
        private float m_Report = 1f;

        private void Update()
        {
            if (m_Report > 0f && (m_Report -= Time.deltaTime) <= 0f)
                Debug.Log("Thor hammer: damage=" + damage + " cooldown=" + cooldown + " impactForce=" + impactForce);
        }
    }
}
