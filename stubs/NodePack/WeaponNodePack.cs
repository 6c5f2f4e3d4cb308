// Stand-in of another plugin that adds weapon nodes to the node editor's database once it is filled
// (the extras' node hider removes four of them; "Weapon trail" stays).
using BepInEx;
using IDK;
using UnityEngine;

namespace WeaponNodePack
{
    [BepInPlugin("test.weaponnodepack", "Weapon node pack", "1.0.0")]
    [BepInDependency("TORLELIN", BepInDependency.DependencyFlags.HardDependency)]
    public class WeaponNodePackPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (Main.nodeDatabase.Count == 0 || Main.nodeDatabase.ContainsKey("WEAPONTRAIL")) return;
            foreach (string key in new[] { "WEAPONMOTION", "FACEUNIT", "WEAPONSPIN", "WEAPONAIM", "WEAPONTRAIL" })
            {
                NodeBlueprint node = ScriptableObject.CreateInstance<NodeBlueprint>();
                node.key = key;
                node.Name = node.name = key == "WEAPONTRAIL" ? "Weapon trail" : key;
                node.tab = "Weapons";
                Main.nodeDatabase[key] = node;
            }
            Logger.LogInfo("Weapon node pack: added 5 nodes");
        }
    }
}
