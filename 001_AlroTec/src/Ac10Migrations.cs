/*
 * Adds eight node blueprints to Main.nodeDatabase and gives them their behaviour. Register runs
 * first among the prefixes on Main.AddAbility and NodeManager.GenerateTabMenu, and it stops once
 * every key in Defaults exists. When one of these nodes is spawned, a postfix on
 * NodeBlueprint.Spawn writes that key's Defaults row into the fields by position. SelectRangeNode
 * is a dynamic value node that gathers nearby units. AdvancedParticleNode is a coroutine that
 * spawns configured particle instances. ExtraParticleLifetime destroys those instances after a set
 * time.
 */
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace AlroTec
{
    internal static partial class Ac10Migration
    {
        static Dictionary<string,NodeBlueprint> _database;
        /// <summary>
        /// Each row is read by position, so entry i is the default for field i of that key's
        /// blueprint. The set of keys here also decides when Register counts as complete.
        /// </summary>
        internal static readonly Dictionary<string,string[]> Defaults=new Dictionary<string,string[]>
        {
            {"SPAWN_PARTICLE_ADV",new[]{"","1","1","1","1","0","0","0","0","0","0","1","5","0",
                "Don't","Don't","Don''t","Don''t"}},
            {"SELECT_UNITS_IN_RANGE",new[]{"5","Same team","Exclude"}},
            {"TRANSFORM_UNIT",new[]{"","0","Inherit health","Don't"}},
            {"SPAWN_UNIT_SIMPLE",new[]{"","0","0","0","Face once","My Team"}},
            {"WHEN_ENTER_RANGE",new[]{"5","1","Force on enter","In range"}},
            {"AACEXTRA_RANGE_EVENT",new[]{"5","Enter","0"}},
            {"ADD_ABSOLUTE_FORCE",new[]{"0","0","0","Don't"}},
            {"SPAWN_PROJECTILE_ADV",new[]{"","-1","1","0","1","-999","1","0",
                "Mass unaffected","Don't","Both teams","Don't"}}
        };
        /// <summary>
        /// Numeric field whose default is 0.
        /// </summary>
        internal static NodeBlueprint.Field N(string title){return AlroTecPlugin.Num(title,0f);}
        /// <summary>
        /// Dropdown field; the first value is the first option listed.
        /// </summary>
        internal static NodeBlueprint.Field D(string title,params string[] values){return AlroTecPlugin.Drop(title,values);}
        /// <summary>
        /// Free-text field with standard input.
        /// </summary>
        internal static NodeBlueprint.Field S(string title){return new NodeBlueprint.Field(title,TMPro.TMP_InputField.ContentType.Standard);}
        static void Add(string key,string title,string tab,Type implementation,NodeBlueprint.ConnectionType[] ports,params NodeBlueprint.Field[] fields)
        {
            // An entry that already exists is never overwritten, so this only fills empty or null
            // slots.
            Dictionary<string,NodeBlueprint> db=Main.nodeDatabase;if(db.TryGetValue(key,out NodeBlueprint existing)&&existing!=null)return;
            // Every node added here gets the same green colour, and the lists are copied from the
            // arrays passed in.
            AlroTecPlugin.Add(db,key,title,tab,Color.green,new List<NodeBlueprint.ConnectionType>(ports),new List<NodeBlueprint.Field>(fields),implementation);
        }
    }
    [HarmonyPatch]
    internal static class Ac10EarlyRegistration
    {
        /// <summary>
        /// Both methods get the same prefix, so registration happens whichever runs first.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        { yield return AccessTools.Method(typeof(Main),"AddAbility"); yield return AccessTools.Method(typeof(NodeManager),"GenerateTabMenu"); }
        /// <summary>
        /// Priority.First puts this before other prefixes, so the blueprints exist before either
        /// method builds abilities or tab menus.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix() { Ac10Migration.Register(); }
    }
    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    internal static class MigrationDefaults
    {
        /// <summary>
        /// Only keys listed in Defaults are touched. A null spawn result or key is skipped.
        /// </summary>
        static void Postfix(NodeBlueprint __instance,Node __result)
        { if(__result==null||__instance.key==null)return; if(Ac10Migration.Defaults.TryGetValue(__instance.key,out string[] values)) for(int i=0;i<values.Length;++i)NodeFieldDefaults.Set(__result,i,values[i]); }
    }
    /// <summary>
    /// GetValuePool hands off to GetDynamicValue, so every read recomputes the set and nothing from
    /// an earlier run is reused.
    /// </summary>
    public sealed class SelectRangeNode:IValueNode
    {
        public override bool IsDynamic(){return true;}
        public override ValuePool GetValuePool(SavedNode node,Unit caster,List<Node.Connection> links,string[] fields){return GetDynamicValue(node,caster,links,fields);}
        public override ValuePool GetDynamicValue(SavedNode node,Unit caster,List<Node.Connection> links,string[] fields)
        {
            // The radius comes from field 0, falls back to 5 when the value is not finite, and is
            // clamped to at least 0. Only the exact text "Other team" selects enemies, and only
            // "Exclude" leaves out the centre unit.
            ValuePool output=new ValuePool();HashSet<Unit> added=new HashSet<Unit>();float r=Mathf.Max(0f,EffectObjectX.Finite(X.Num(fields,0,5f),5f));bool wantedTeam=X.Get(fields,1,"Same team")!="Other team",self=X.Get(fields,2,"Include")!="Exclude";
            // Squared distances are compared against r*r, so no square root is needed. Example:
            // with r = 5, a candidate 3 and 4 units away on two axes has sqrMagnitude 25 and is
            // included. The HashSet stops a unit near several centres from being added twice.
            foreach(Unit center in AcNodeFixes.Units(links,caster)){if(center==null||center.data==null||center.data.mainRig==null)continue;foreach(Unit candidate in UnitCache.All()){if(candidate==null||candidate.data==null||candidate.data.mainRig==null||(candidate.Team==center.Team)!=wantedTeam||(!self&&candidate==center))continue;if((candidate.data.mainRig.position-center.data.mainRig.position).sqrMagnitude<=r*r&&added.Add(candidate))output.AddValue(candidate);}}
            return output;
        }
    }
    public sealed class AdvancedParticleNode:IBehaviorNode
    {
        /// <summary>
        /// Returns the node's own pool, which RunNode fills.
        /// </summary>
        public override ValuePool GetValuePool(SavedNode node,Unit caster,List<Node.Connection> links,string[] fields){return node.GetValuePool(caster);}
        public override IEnumerator RunNode(SavedNode node,Unit caster,List<Node.Connection> links,string[] fields,NodeRunner runner)
        {
            // Clearing the pool first means downstream nodes see only this run's instances. A
            // count that is not finite becomes 0.
            ValuePool output=node.GetValuePool(caster);output.ClearValues();GameObject prefab;float requested=EffectObjectX.Finite(X.Num(fields,1,1f),0f);
            // Nothing spawns unless the count policy allows the request and field 0 names a known,
            // non-null particle prefab. Tail still runs afterwards either way.
            if(AcParticleCountPolicy.CanRun(requested)&&SharedEffectCatalog.Particles().TryGetValue(X.Get(fields,0,""),out prefab)&&prefab!=null)
            {
                // The cast truncates, so a count of 2.7 spawns 2 per source.
                int total=(int)requested,batch=0;
                foreach(GameObject source in AcNodeFixes.Objects(links,caster))if(source)for(int i=0;i<total;++i)
                {
                    // A source destroyed during one of the frame yields, or a lost runner, ends
                    // spawning for that source.
                    if(source==null || runner==null) break;
                    GameObject instance=null;
                    try
                    {
                        instance=UnityEngine.Object.Instantiate(prefab,source.transform.position,prefab.transform.rotation);
                        Unit target=AimX.MainTargetUnit(source.GetComponentInParent<Unit>());
                        // The instance faces the main target of the Unit that owns the source. A
                        // near-zero direction is skipped because LookRotation needs a non-zero
                        // vector.
                        if(X.Get(fields,16,"")=="Face enemy"&&target!=null){Vector3 d=target.transform.position-instance.transform.position;if(d.sqrMagnitude>0.000001f)instance.transform.rotation=Quaternion.LookRotation(d);}
                        // Rotation offsets from fields 8 to 10 are applied in local space, after
                        // any facing.
                        instance.transform.Rotate(new Vector3(EffectObjectX.Finite(X.Num(fields,8,0f),0f),EffectObjectX.Finite(X.Num(fields,9,0f),0f),EffectObjectX.Finite(X.Num(fields,10,0f),0f)),Space.Self);
                        // Scale fields 2 to 4 multiply the prefab's own scale rather than
                        // replacing it.
                        instance.transform.localScale=Vector3.Scale(instance.transform.localScale,new Vector3(EffectObjectX.Finite(X.Num(fields,2,1f),1f),EffectObjectX.Finite(X.Num(fields,3,1f),1f),EffectObjectX.Finite(X.Num(fields,4,1f),1f)));
                        // Ground snapping happens before the offset, so the offset is measured
                        // from the hit point. Only the "Map" layer within 1000 units below counts.
                        if(X.Get(fields,17,"")=="On ground"&&Physics.Raycast(instance.transform.position,Vector3.down,out RaycastHit hit,1000f,LayerMask.GetMask("Map")))instance.transform.position=hit.point;
                        // The offset is in local space, so it follows the rotation set above.
                        instance.transform.Translate(new Vector3(EffectObjectX.Finite(X.Num(fields,5,0f),0f),EffectObjectX.Finite(X.Num(fields,6,0f),0f),EffectObjectX.Finite(X.Num(fields,7,0f),0f)),Space.Self);
                        // Parenting keeps the world pose, so the instance stays where it was
                        // placed and then moves with the source.
                        if(X.Get(fields,15,"")=="Follow")instance.transform.SetParent(source.transform,true);
                        // Speed is clamped to at least 0 and multiplies each system's existing
                        // simulation speed.
                        float speed=Mathf.Max(0f,EffectObjectX.Finite(X.Num(fields,11,1f),1f)),trailTime=X.Num(fields,13,0f);
                        foreach(ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main=particle.main;main.loop=X.Get(fields,14,"Don't")!="Don't";main.simulationSpeed*=speed;
                            // Example: trail time 4 gives ratio 0.25 and lifetime multiplier 0.25.
                            // Trail time 0.5 gives ratio 1 (clamped) and multiplier 2.
                            if(trailTime>0f){var trails=particle.trails;trails.ratio=Mathf.Clamp01(1f/trailTime);trails.lifetimeMultiplier=1f/trailTime;}
                            particle.Play();
                        }
                        // Lifetime defaults to 5 s and is clamped to at least 0. The instance is
                        // destroyed once Time.time passes End.
                        instance.AddComponent<ExtraParticleLifetime>().End=Time.time+Mathf.Max(0f,EffectObjectX.Finite(X.Num(fields,12,5f),5f));
                        output.AddValue<GameObject>(instance);
                    }
                    catch(Exception ex)
                    {
                        // A partly configured instance is destroyed and the loop moves on to the
                        // next copy.
                        if(instance!=null)UnityEngine.Object.Destroy(instance);
                        AcNodeFixes.Warn("Advanced particle",ex);
                    }
                    // Yields one frame after every 32 instances. Example: 100 copies yield after
                    // the 32nd, 64th and 96th.
                    if((++batch)%32==0)yield return null;
                }
            }
            // Continues the node chain after all sources have been handled, whether or not
            // anything spawned.
            yield return AcNodeFixes.Tail(node,runner);
        }
    }
    public sealed class ExtraParticleLifetime:MonoBehaviour
    {
        /// <summary>
        /// Absolute Time.time at which the object is destroyed. Left at 0, it is destroyed on its
        /// first Update.
        /// </summary>
        internal float End;
        private void Update() { if(Time.time>=End) UnityEngine.Object.Destroy(gameObject); }
    }
}
namespace AlroTec
{
    internal static partial class Ac10Migration
    {
        /// <summary>
        /// Registers the 1.0 keys listed in Defaults, each with as many fields as its Defaults row.
        /// Cheap and safe every frame: it returns while the database is missing or empty, and once
        /// every key is present. Add never replaces an entry, so keys taken by others stay theirs.
        /// </summary>
        internal static void Register()
        {
            Dictionary<string,NodeBlueprint> db=Main.nodeDatabase;
            if(db==null||db.Count==0||Complete(db))return;
            // Shorthand for the execution port that most of these blueprints take first.
            NodeBlueprint.ConnectionType Do=NodeBlueprint.ConnectionType.Do;
            // Fields 14-17 hold "Don't" or the option named by their title; 16 and 17 are read
            // against "Face enemy" and "On ground".
            if(Missing(db,"SPAWN_PARTICLE_ADV"))Add("SPAWN_PARTICLE_ADV","Spawn particle (advanced)","Effects",typeof(AdvancedParticleNode),new[]{Do,NodeBlueprint.ConnectionType.Object},
                AlroTecPlugin.AbilityField("Particle",NodeBlueprint.Field.FieldType.Particle),N("Count"),N("Scale X"),N("Scale Y"),N("Scale Z"),N("Offset X"),N("Offset Y"),N("Offset Z"),
                N("Rotation X"),N("Rotation Y"),N("Rotation Z"),N("Speed"),N("Lifetime (s)"),N("Trail time"),
                D("Loop","Don't","Loop"),D("Follow","Don't","Follow"),D("Face enemy","Don't","Face enemy"),D("On ground","Don't","On ground"));
            // A value node read on demand: no execution port, and Dynamic like MARKCOUNT.
            if(Missing(db,"SELECT_UNITS_IN_RANGE")){Add("SELECT_UNITS_IN_RANGE","Select units in range","Unit Tools",typeof(SelectRangeNode),new[]{NodeBlueprint.ConnectionType.Unit},
                N("Radius"),D("Team","Same team","Other team"),D("Centre unit","Exclude","Include"));db["SELECT_UNITS_IN_RANGE"].type=NodeBlueprint.Type.Dynamic;}
            // The rows follow the Defaults entry for TRANSFORM_UNIT: an empty unit name, offset 0,
            // "Inherit health", "Don't".
            if(Missing(db,"TRANSFORM_UNIT"))Add("TRANSFORM_UNIT","Transform unit","Unit Tools",typeof(TransformUnitExtraNode),new[]{Do,NodeBlueprint.ConnectionType.Unit},
                AlroTecPlugin.AbilityField("New unit",NodeBlueprint.Field.FieldType.Unit),N("Height offset"),D("Health","Inherit health","Don't"),D("Face enemy","Don't","Face enemy"));
            // Fields 4 and 5 match the Defaults entries "Face once" and "My Team".
            if(Missing(db,"SPAWN_UNIT_SIMPLE"))Add("SPAWN_UNIT_SIMPLE","Spawn unit (simple)","Unit Tools",typeof(SpawnUnitExtraNode),new[]{Do,NodeBlueprint.ConnectionType.Object},
                AlroTecPlugin.AbilityField("Unit",NodeBlueprint.Field.FieldType.Unit),N("Offset X"),N("Offset Y"),N("Offset Z"),D("Facing","Face once","Face twice"),D("Team","My Team","Other Team"));
            // The range triggers poll the caster's main target themselves; their only port starts
            // the chain, as on the damage triggers, and Trigger matches ITriggerNode as on WHENMARKED.
            if(Missing(db,"WHEN_ENTER_RANGE")){Add("WHEN_ENTER_RANGE","When target in range","Triggers",typeof(LegacyRangeNode),new[]{NodeBlueprint.ConnectionType.BeginNodeAssignable},
                N("Range"),N("Interval (s)"),D("On enter","Force on enter","Don't"),D("Condition","In range","Out of range"));db["WHEN_ENTER_RANGE"].type=NodeBlueprint.Type.Trigger;}
            // Cooldown is the third field, and its Defaults value is 0.
            if(Missing(db,"AACEXTRA_RANGE_EVENT")){Add("AACEXTRA_RANGE_EVENT","Range event","Triggers",typeof(RangeEventNode),new[]{NodeBlueprint.ConnectionType.BeginNodeAssignable},
                N("Range"),D("Event","Enter","Exit","Enter or exit"),N("Cooldown (s)"));db["AACEXTRA_RANGE_EVENT"].type=NodeBlueprint.Type.Trigger;}
            // Takes a Rigidbody input instead of an object, unlike the spawn nodes.
            if(Missing(db,"ADD_ABSOLUTE_FORCE"))Add("ADD_ABSOLUTE_FORCE","Add absolute force","Unit Tools",typeof(LegacyAbsoluteForceNode),new[]{Do,NodeBlueprint.ConnectionType.Rigidbody},
                N("Forward force"),N("Up force"),N("Right force"),D("Aim forward at target","Don't","Aim at target"));
            // The -1 damage and -999 gravity titles are the values LegacyAdvancedProjectileNode
            // reads as "keep the prefab's own value".
            if(Missing(db,"SPAWN_PROJECTILE_ADV"))Add("SPAWN_PROJECTILE_ADV","Spawn projectile (advanced)","Projectiles",typeof(LegacyAdvancedProjectileNode),new[]{Do,NodeBlueprint.ConnectionType.Object},
                AlroTecPlugin.AbilityField("Projectile",NodeBlueprint.Field.FieldType.Projectile),N("Damage (-1 = prefab)"),N("Count"),N("Spread"),N("Speed multiplier"),N("Gravity (-999 = prefab)"),
                N("Sphere-cast radius"),N("Force"),D("Force mode","Mass unaffected","Mass affected"),D("Aim at target","Don't","Aim at target"),
                D("Team filter","Both teams","Other team only","Same team only"),D("Visibility","Don't","Hide visual"));
        }
        /// <summary>
        /// A key mapped to null counts as missing, so Add can fill it.
        /// </summary>
        static bool Missing(Dictionary<string,NodeBlueprint> db,string key){return !db.TryGetValue(key,out NodeBlueprint existing)||existing==null;}
        /// <summary>
        /// Checks only the keys in Defaults, so other entries in the database never hold up
        /// completion.
        /// </summary>
        static bool Complete(Dictionary<string,NodeBlueprint> db){foreach(string key in Defaults.Keys)if(Missing(db,key))return false;return true;}
    }
}
