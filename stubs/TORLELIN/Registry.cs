// Stand-in of the node editor's built-in node list and of its resource catalogues (units,
// effects, projectiles, explosions, weapons, sounds) read from the game's content.
using System;
using System.Collections.Generic;
using GameStandIn;
using IDK.NodeScripts;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using ConnectionType = IDK.NodeBlueprint.ConnectionType;
using FieldType = IDK.NodeBlueprint.Field.FieldType;

namespace IDK
{
    internal static class BuiltInNodes
    {
        /// <summary>Every output port that carries the run (a trigger can start any node).</summary>
        private static List<ConnectionType> ExecOutputs()
        {
            var list = new List<ConnectionType>();
            foreach (ConnectionType t in NodeBlueprint.ExecInputs) list.Add(t ^ ConnectionType.Special);
            return list;
        }

        /// <summary>Every output port that carries values (a value node can feed any input).</summary>
        private static List<ConnectionType> ValueOutputs()
        {
            var list = new List<ConnectionType>();
            foreach (ConnectionType t in Enum.GetValues(typeof(ConnectionType)))
                if (t != ConnectionType.Special && NodeBlueprint.IsOutput(t) && !NodeBlueprint.IsExecOutput(t) && !list.Contains(t)) list.Add(t);
            return list;
        }

        private static readonly ConnectionType[] StockInputs = { ConnectionType.Unit, ConnectionType.Target, ConnectionType.Object, ConnectionType.TargetObjectInput, ConnectionType.GameObject, ConnectionType.FIELD_BODY, ConnectionType.Variable, ConnectionType.Any, ConnectionType.ReadOutput, ConnectionType.ReadOutputValue, ConnectionType.GiveGameObject, ConnectionType.GivefromVariable };

        private static NodeBlueprint.Field Num(string name) { return new NodeBlueprint.Field(name, TMP_InputField.ContentType.DecimalNumber); }
        private static NodeBlueprint.Field Text(string name, FieldType kind = FieldType.Text) { return new NodeBlueprint.Field(name, TMP_InputField.ContentType.Standard) { fieldType = kind }; }
        private static NodeBlueprint.Field Drop(string name, params string[] options) { return new NodeBlueprint.Field(name, TMP_InputField.ContentType.Standard) { isDropdown = true, dropDowns = options, fieldType = FieldType.DropDown }; }

        private static void Add(Dictionary<string, NodeBlueprint> db, string key, string title, string tab, NodeBlueprint.Type type, Type function, List<ConnectionType> ports, params NodeBlueprint.Field[] fields)
        {
            NodeBlueprint b = ScriptableObject.CreateInstance<NodeBlueprint>();
            b.key = key; b.Name = title; b.name = title; b.tab = tab; b.type = type; b.nodeFunction = function;
            b.connections = ports; b.fields = new List<NodeBlueprint.Field>(fields);
            b.color = type == NodeBlueprint.Type.Trigger ? Color.yellow : type == NodeBlueprint.Type.Dynamic ? Color.cyan : Color.white;
            UnityEngine.Object.DontDestroyOnLoad(b);
            db[key] = b;
        }

        private static void Action(Dictionary<string, NodeBlueprint> db, string key, string title, Type function, ConnectionType[] extra, params NodeBlueprint.Field[] fields)
        {
            var ports = new List<ConnectionType> { ConnectionType.Do, ConnectionType.BeginNodeAssignable };
            ports.AddRange(StockInputs);
            ports.Add(ConnectionType.Input); ports.Add(ConnectionType.NextNode);
            if (extra != null) ports.AddRange(extra);
            foreach (ConnectionType t in NodeBlueprint.ExecInputs) if (!ports.Contains(t)) ports.Add(t);
            Add(db, key, title, "Action", NodeBlueprint.Type.SCRIPT, function, ports, fields);
        }

        private static void Value(Dictionary<string, NodeBlueprint> db, string key, string title, Type function, params NodeBlueprint.Field[] fields)
        {
            var ports = new List<ConnectionType> { ConnectionType.Unit, ConnectionType.Target };
            ports.AddRange(ValueOutputs());
            Add(db, key, title, "Values", NodeBlueprint.Type.Dynamic, function, ports, fields);
        }

        private static void Trigger(Dictionary<string, NodeBlueprint> db, string key, string title, Type function, params NodeBlueprint.Field[] fields)
        {
            var ports = ExecOutputs();
            ports.AddRange(ValueOutputs());
            Add(db, key, title, "Triggers", NodeBlueprint.Type.Trigger, function, ports, fields);
        }

        internal static void Register(Dictionary<string, NodeBlueprint> db)
        {
            string[] parts = { "Root", "Head", "Torso", "Right Hand", "Left Hand", "Right Leg", "Left Leg" };
            Trigger(db, "START", "On start", typeof(NodeScripts.Start));
            Trigger(db, "DOEVERY", "Every x seconds", typeof(DoEveryNode), Num("Seconds"));
            Trigger(db, "WHENUNITDIES", "When unit dies", typeof(WhenUnitDies));
            Trigger(db, "WHENUNITDAMAGED", "When unit damaged", typeof(WhenUnitDamaged));
            Trigger(db, "WHEN_DEALS_DAMAGE", "When unit deals damage", typeof(WhenDealsDamage));

            Value(db, "SELF", "This unit", typeof(GetSelfNode));
            Value(db, "CLOSESTENEMY", "Closest enemy", typeof(GetClosestEnemyNode));
            Value(db, "ALLENEMIES", "All enemies", typeof(GetAllEnemiesNode));
            Value(db, "ALLALLIES", "All allies", typeof(GetAllAlliesNode));
            Value(db, "MOSTEXPENSIVEENEMY", "Most expensive enemy", typeof(MostExspensiveEnemy));
            Value(db, "MOSTEXPENSIVEALLY", "Most expensive team mate", typeof(MostExspensiveTeamMateUnit));
            Value(db, "GETGAMEOBJECT", "Get body part", typeof(GetGameobject), Drop("Body part", parts));
            Value(db, "GETHEALTH", "Get unit health", typeof(GetUnitHealth), Drop("Mode", "Normal", "Percent"));
            Value(db, "GETMAXHEALTH", "Get unit max health", typeof(GetMaxUnitHealth));
            Value(db, "NUMBER", "Number", typeof(NumberNode), Num("Value"));
            Value(db, "OBJECTVARIABLE", "Object variable", typeof(ObjectVariableNode));

            Action(db, "PLAYSOUND", "Play sound", typeof(PlaySoundNode), null, Text("SoundRef", FieldType.Sound), Num("Volume"), Num("Pitch"));
            Action(db, "PLAYSLICE", "Play slice", typeof(PlaySlice), null);
            Action(db, "SPAWNPROJ", "Spawn projectile", typeof(SpawnProjectileNode), null, Text("Projectile", FieldType.Projectile), Num("Spread"), Drop("Team", "My team", "Enemy team"));
            Action(db, "SPAWNEXPLOSION", "Spawn explosion", typeof(SpawnExplosionNode), null, Text("Explosion", FieldType.Explosion), Num("Damage"), Drop("Team", "My team", "Enemy team"));
            Action(db, "DEALDAMAGE", "Deal damage", typeof(Deal_Damage), null, Num("Damage"), Drop("Hits", "Once", "Twice"));
            NodeBlueprint.Field[] color = { Num("Red"), Num("Green"), Num("Blue"), Num("Opacity"), Num("Material slot"), Drop("Children", "Color children", "Only this object"), Drop("Mode", "Set", "Change") };
            Action(db, "COLOR", "Color object", typeof(ColorObjectNode), null, color);
            Action(db, "COLORHSV", "Color object (HSV)", typeof(ColorObjectNodeHSV), null, Num("Hue"), Num("Saturation"), Num("Value"), Num("Opacity"), Num("Material slot"), Drop("Children", "Color children", "Only this object"), Drop("Mode", "Set", "Change"));
            Action(db, "TRANSFORMROT", "Rotate object", typeof(TransformRotationNode), new[] { ConnectionType.RESULT }, Num("X"), Num("Y"), Num("Z"), Drop("Space", "Global", "Local"), Drop("Mode", "Add", "Set"));
            Action(db, "ADDFORCE", "Add force", typeof(AddForceNode), null, Num("Forward"), Num("Right"), Num("Up"));
            Action(db, "ADDFORCEGLOBAL", "Add global force", typeof(AddGlobalForceNode), null, Num("X"), Num("Y"), Num("Z"));
            Action(db, "ROTATETOUNIT", "Rotate towards unit", typeof(RotateTowardsNode), new[] { ConnectionType.ReturnedVariableNode }, Drop("Body part", parts));
            Action(db, "GOTOUNIT", "Go to unit", typeof(GoToUnitNode), null, Drop("Mode", "Both", "Position only", "Rotation only"), Drop("Body part", parts));
            Action(db, "FREAZE", "Freeze unit", typeof(FreezeNode), null, Num("Seconds"));
            Action(db, "SETHEALTH", "Set unit health", typeof(SetUnitHealth), null, Num("Value"), Drop("Mode", "Set", "Add", "Multiply", "Set (%)", "Add (%)"));
            Action(db, "SETUNITDAMAGE", "Set unit damage", typeof(SetUnitDamage), null, Num("Multiplier"));
            Action(db, "SETATTACKSPEED", "Set attack speed", typeof(SetAttackSpeed), null, Num("Multiplier"));
            Action(db, "SETUNITCOOLDOWN", "Set unit cooldown", typeof(SetUnitDamage), null, Num("Multiplier"));
            Action(db, "REPEAT", "Repeat", typeof(ReapetNode), new[] { ConnectionType.NextNode }, Num("Times"), Num("Interval"));
            Action(db, "REPEATVAR", "Repeat (variable)", typeof(ReapetVarNode), new[] { ConnectionType.NextNode });
            Action(db, "SPAWNUNIT", "Spawn unit", typeof(SpawnUnitNode), null, Text("Unit", FieldType.Unit), Drop("Team", "My Team", "Enemy Team"));
            Action(db, "LETGO", "Let go of weapons", typeof(LetGoNode), null, Drop("Hand", "Both", "Right hand", "Left hand"));
            Action(db, "PARRYPROJECTILE", "Parry projectile", typeof(ParryProjectile), null, Drop("Slice", "Play Slice", "Don't"), Drop("Mode", "Reflect", "Destroy"));
            Action(db, "IFVARIABLE", "If variable", typeof(IfVariableNode), null, Drop("Compare", ">", "<", "="), Num("Value"));
            Action(db, "DESTROY", "Destroy objects", typeof(DestroyNode), null);
            Action(db, "QUICKBUFF", "Quick buff", typeof(QuickBuffNode), null, Num("Duration"), Num("Amount percent"));
            Action(db, "ADDEFFECT", "Add unit effect", typeof(AddEffectNode), null, Text("Effect", FieldType.Effect));
            Action(db, "TOGGLEPROPS", "Toggle props", typeof(TogglePropsNode), null, Drop("Props", "Hide", "Show"));
        }
    }

    /// <summary>The editor's resource lists, from the game's content.</summary>
    internal static class Catalogues
    {
        /// <summary>The slash mesh: a 130° band of radius 0.8 to 1 in the y-z plane, 8 segments, with UVs.</summary>
        private static Mesh SliceArc()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i <= 8; i++)
                for (int r = 0; r < 2; r++)
                {
                    float a = (i / 8f - 0.5f) * 130f * Mathf.Deg2Rad, radius = r == 0 ? 0.8f : 1f;
                    v.Add(new Vector3(0f, Mathf.Cos(a) * radius, Mathf.Sin(a) * radius)); uv.Add(new Vector2(i / 8f, r));
                    if (i > 0 && r == 1) { int b = v.Count - 1; t.AddRange(new[] { b - 3, b - 1, b - 2, b - 2, b - 1, b }); }
                }
            var mesh = new Mesh { name = "Slice" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            return mesh;
        }

        internal static void Fill()
        {
            foreach (var p in GameContent.Units) Main.units[p.Key] = p.Value;
            Main.Projectiles = new Dictionary<string, GameObject>(GameContent.Projectiles);
            Main.explosions = new Dictionary<string, GameObject>(GameContent.Explosions);
            Main.weapons = new Dictionary<string, GameObject>(GameContent.Weapons);
            Main.Effects = new Dictionary<string, GameObject>(GameContent.Effects);
            Main.particles = new Dictionary<string, GameObject>();
            foreach (var p in GameContent.Explosions)
                foreach (ParticleSystem ps in p.Value.GetComponentsInChildren<ParticleSystem>(true)) Main.particles[p.Key + " particles"] = ps.gameObject;
            if (Main.sliceEffect == null)
            {
                // A prefab: an active object under an inactive holder, so its copies come out active.
                var holder = new GameObject("Slice prefab");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                Main.sliceEffect = new GameObject("Slice");
                Main.sliceEffect.transform.SetParent(holder.transform, false);
                Main.sliceEffect.AddComponent<CodeAnimation>();
                Main.sliceEffect.AddComponent<MeshFilter>().sharedMesh = SliceArc();
                Main.sliceEffect.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Slice" };
            }
            FillSounds();
            Main.components["Rigidbody"] = typeof(Rigidbody);
            Main.components["Explosion"] = typeof(Explosion);
        }

        /// <summary>The sound list, from the game's sound player (read again on each scene load, once the player exists).</summary>
        internal static void FillSounds()
        {
            SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
            Main.sounds.Clear();
            if (player != null && player.soundBank != null)
                foreach (SoundBankCategory c in player.soundBank.Categories)
                    foreach (SoundEffectInstance s in c.soundEffects) Main.sounds.Add(c.categoryName + "&" + s.soundRef);
        }
    }
}
