// Stand-in of the game's content: a handful of named units and resources created in code, and the
// unit state the host prints.
using System.Collections.Generic;
using System.Globalization;
using Landfall.TABS;
using UnityEngine;

namespace GameStandIn
{
    public static class GameContent
    {
        public static void Create()
        {
            GameScenes.UnitBases.Clear();
            foreach (string name in new[] { "Peasant", "Squire" })
            {
                var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
                bp.name = bp.Name = name;
                bp.UnitBase = new GameObject(name + " Base");
                Object.DontDestroyOnLoad(bp.UnitBase);
                bp.UnitBase.SetActive(false);
                GameScenes.UnitBases.Add(bp);
            }
            GameScenes.SavedUnits.Clear();
            var copy = Object.Instantiate(GameScenes.UnitBases[0]);
            copy.Name = "Peasant copy";
            GameScenes.SavedUnits.Add(new KeyValuePair<string, UnitBlueprint>(copy.Name, copy));
            var imported = ScriptableObject.CreateInstance<UnitBlueprint>();
            imported.Name = "Imported giant";
            imported.UnitBase = new GameObject("Giant Base");
            Object.DontDestroyOnLoad(imported.UnitBase);
            imported.UnitBase.SetActive(false);
            GameScenes.SavedUnits.Add(new KeyValuePair<string, UnitBlueprint>(imported.Name, imported));
            GameScenes.SavedUnits.Add(new KeyValuePair<string, UnitBlueprint>("Broken save", null));
        }
    }
}
