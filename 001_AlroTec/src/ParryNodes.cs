/*
 * Adds the parry nodes to the visual node editor and keeps their default field values in sync.
 * WhenParriedNode is a trigger: at start it registers a ParrySubscription with ParryRuntime, and
 * the runtime decides when it fires. DeflectProjectileNode and ParryPropertiesNode are behaviour
 * nodes that run once per trigger and then continue through output 0. ParryReg.TryRegister adds
 * four blueprints to Main.nodeDatabase. ParryDefaultsPatch then writes ParryReg.Defaults into each
 * newly spawned node, so each Defaults array must match its blueprint's field list in count and
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
namespace AlroTec
{
 public class WhenParriedNode:ITriggerNode
 {
  /// <summary>
  /// Field indices 0 to 6 follow the WHENPARRIED field list in TryRegister. The subscription is
  /// built once per start, and each fallback string equals that field's first dropdown option.
  /// </summary>
  public override void StartFrame(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields,NodeRunner nodeRunner)
  {
   SavedNode input=Utility.GetNode(connections,NodeBlueprint.ConnectionType.InputField);
   ParryRuntime.Ensure().Subscribe(new ParrySubscription{Node=savedNode,Caster=unit,Runner=nodeRunner,Input=input,
    Watch=X.Get(fields,0,"Self as defender"),Result=X.Get(fields,1,"Any successful parry"),Types=X.Get(fields,2,"Melee and projectiles"),
    UnitOutput=X.Get(fields,3,"Attacker"),ObjectOutput=X.Get(fields,4,"Incoming attack"),PointLife=ParryX.Number(X.Num(fields,5,5f),5f,.1f,120f),
    Debug=X.Bool(fields,6,false)});
  }
  /// <summary>
  /// Left empty on purpose, because ParryRuntime fires the trigger through the subscription rather
  /// than by polling each frame.
  /// </summary>
  public override void EveryFrame(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields,NodeRunner nodeRunner){}
  public override ValuePool GetValuePool(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields){return savedNode.GetValuePool(unit);}
 }
 public class DeflectProjectileNode:IBehaviorNode
 {
  public override ValuePool GetValuePool(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields){return ParryRuntime.OutputPool(savedNode,unit);}
  public override IEnumerator RunNode(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields,NodeRunner nodeRunner)
  {
   GameObject[] objects=AcNodeFixes.Objects(connections,unit);   Unit[] targets=X.TargetUnits(connections,unit);
   // CurrentEvent is non-null only while a parry is being handled. When the node runs outside that
   // context, the running unit stands in as the defender.
   ParryEvent context=ParryRuntime.CurrentEvent;
   Unit defender=context!=null?context.Defender:unit;
   ParryDeflectSettings settings=new ParryDeflectSettings{Direction=X.Get(fields,0,"Back to attacker"),
    Speed=ParryX.Number(X.Num(fields,1,1f),1f,.01f,100f),Damage=ParryX.Number(X.Num(fields,2,1f),1f,0f,100f),
    Transfer=X.Bool(fields,3,true),GravityOff=X.Get(fields,4,"Keep gravity")=="Gravity off",
    Homing=X.Get(fields,5,"Disable homing"),Protection=ParryX.Number(X.Num(fields,6,.12f),.12f,.01f,2f),
    Limit=Mathf.RoundToInt(ParryX.Number(X.Num(fields,7,3f),3f,0f,10000f))};
   // Only the first connected target unit is used, and it is null when nothing is connected.
   Unit target=targets.Length>0?targets[0]:null;
   ValuePool outputs=ParryRuntime.OutputPool(savedNode,unit);
   // Clearing the pool and storing it in valuePools for this unit means downstream nodes see only
   // the projectiles deflected in this run. The seen set skips inputs that resolve to the same
   // projectile state, for example a root and its child, so no projectile is deflected twice.
   outputs.ClearValues(); savedNode.valuePools[unit]=outputs; HashSet<ParryProjectileState> seen=new HashSet<ParryProjectileState>();
   foreach(GameObject objectRoot in objects)
   {
    ParryProjectileState state=ParryProjectileState.For(objectRoot,true); if(state==null||!seen.Add(state))continue;
    // Waits at most 8 frames for the state to become Ready. The state is re-checked after each
    // yield because Unity's overloaded null check turns true once the component is destroyed.
    for(int wait=0;state!=null&&!state.Ready&&wait<8;wait++)yield return null;
    if(state==null||!state.Ready)ParryX.Warn("Deflect projectile: native initialization is not ready.");
    else if(state.Deflect(defender,target,settings,context))outputs.AddValue(state.gameObject);
   }
   // The warning fires only when no input produced a projectile state at all. The output
   // connection is triggered in every case.
   if(seen.Count==0)ParryX.Warn("Deflect projectile needs an actual ProjectileHit GameObject input.");
   yield return Utility.TriggerConnection(savedNode,nodeRunner,0);
  }
 }
 public class ParryPropertiesNode:IBehaviorNode
 {
  public override IEnumerator RunNode(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields,NodeRunner nodeRunner)
  {
   string target=X.Get(fields,0,"GameObject input"), rule=X.Get(fields,1,"Can be parried");
   int limit=Mathf.RoundToInt(ParryX.Number(X.Num(fields,2,3f),3f,0f,10000f));
   bool children=X.Bool(fields,3,true),resetCount=X.Bool(fields,4,false);
   // "GameObject input" uses the connected objects, "Unit input weapons" takes the weapons of the
   // connected units, and any other value takes the running unit's own weapons.
   List<GameObject> roots=new List<GameObject>(); if(target=="GameObject input")roots.AddRange(NodeToolX.Objects(connections,unit));
   else foreach(Unit owner in target=="Unit input weapons"?X.TargetUnits(connections,unit):X.Self(unit))roots.AddRange(ParryX.Weapons(owner));
   // A set, so each object gets its rule once even when several roots share children.
   HashSet<GameObject> configured=new HashSet<GameObject>();
   foreach(GameObject root in roots)
   {
    if(root==null)continue;
    // With children enabled, inactive components are included as well. A projectile's rule goes on
    // its ParryProjectileState's GameObject rather than the hit's own object, and hits with no
    // state are skipped.
    foreach(ProjectileHit projectile in children?root.GetComponentsInChildren<ProjectileHit>(true):root.GetComponents<ProjectileHit>())
    {ParryProjectileState state=ParryProjectileState.For(projectile.gameObject,true);if(state!=null)configured.Add(state.gameObject);}
    foreach(CollisionWeapon weapon in children?root.GetComponentsInChildren<CollisionWeapon>(true):root.GetComponents<CollisionWeapon>())configured.Add(weapon.gameObject);
   }
   foreach(GameObject owner in configured)
   {
    // The component is reused if present, so running the node again overwrites the earlier rule
    // instead of stacking components.
    ParryAttackRules rules=owner.GetComponent<ParryAttackRules>();if(rules==null)rules=owner.AddComponent<ParryAttackRules>();
    // "Remove custom rule" keeps the component but sets Configured to false. Mode still stores the
    // chosen text.
    rules.Configured=rule!="Remove custom rule";rules.Mode=rule;rules.ReflectionLimit=limit;
    // The reset only affects objects that already carry a ParryProjectileState; melee weapons
    // without one are left as they are.
    if(resetCount){ParryProjectileState state=owner.GetComponent<ParryProjectileState>();if(state!=null)state.ReflectionCount=0;}
   }
   if(configured.Count==0)ParryX.Warn("Parry properties found no ProjectileHit or CollisionWeapon on the selected objects.");
   yield return Utility.TriggerConnection(savedNode,nodeRunner,0);
  }
 }
 public static class ParryReg
 {
  /// <summary>
  /// Values are stored as field text in field order. For example, PARRYWINDOW has 19 entries for
  /// its 19 fields, so index 2 ("0.25") is the window duration.
  /// </summary>
  internal static readonly Dictionary<string,string[]> Defaults=new Dictionary<string,string[]>{
   {"PARRYWINDOW",new[]{"Open timed window","Self","0.25","0.06","120","Melee and projectiles","Any hit on defender","1","1","1","0","Reverse automatically","0.12","Game time","Yes","Yes","Horizontal","Yes","1"}},
   {"WHENPARRIED",new[]{"Self as defender","Any successful parry","Melee and projectiles","Attacker","Incoming attack","5","No"}},
   {"DEFLECTPROJECTILE",new[]{"Back to attacker","1","1","Yes","Keep gravity","Disable homing","0.12","3"}},
   {"PARRYPROPERTIES",new[]{"GameObject input","Can be parried","3","Yes","No"}}};
  public static void TryRegister()
  {
   // Returns without registering when the database does not exist yet, so the call has to be
   // repeated once it does. Existing keys are skipped, which makes repeat calls harmless.
   Dictionary<string,NodeBlueprint> db=Main.nodeDatabase;if(db==null)return;Color color=new Color(.9f,.67f,.2f);
   if(!db.ContainsKey("PARRYWINDOW"))AlroTecPlugin.Add(db,"PARRYWINDOW","Parry window","Action",color,
    new List<NodeBlueprint.ConnectionType>{NodeBlueprint.ConnectionType.trigger,NodeBlueprint.ConnectionType.output,NodeBlueprint.ConnectionType.Target,NodeBlueprint.ConnectionType.TargetObjectInput},
    new List<NodeBlueprint.Field>{AlroTecPlugin.Drop("Action",new[]{"Open timed window","Open until closed","Close window"}),AlroTecPlugin.Drop("Defenders",new[]{"Self","Unit input"}),AlroTecPlugin.Num("Window duration (s)",.25f),
    AlroTecPlugin.Num("Perfect interval at window start (s)",.06f),AlroTecPlugin.Num("Front arc (degrees, 360 = all directions)",120f),AlroTecPlugin.Drop("Attack types",new[]{"Melee and projectiles","Melee only","Projectiles only"}),AlroTecPlugin.Drop("Contact rule",new[]{"Any hit on defender","Connected guard objects"}),AlroTecPlugin.Num("Damage blocked (0 to 1)",1f),AlroTecPlugin.Num("Gameplay impulse blocked (0 to 1)",1f),AlroTecPlugin.Num("Max successful parries (0 = unlimited)",1f),
    AlroTecPlugin.Num("Parry power (0 = ignore prefab requirement)",0f),AlroTecPlugin.Drop("After projectile parry",new[]{"Reverse automatically","Hold for Deflect projectile","Discard projectile"}),AlroTecPlugin.Num("Repeat contact protection (real s)",.12f),AlroTecPlugin.Drop("Window time mode",new[]{"Game time","Unscaled time"}),
    AlroTecPlugin.Drop("Stop parried melee swing",new[]{"Yes","No"}),AlroTecPlugin.Drop("Include guard object children",new[]{"Yes","No"}),AlroTecPlugin.Drop("Angle plane",new[]{"Horizontal","Full 3D"}),AlroTecPlugin.Drop("Enemies only",new[]{"Yes","No"}),AlroTecPlugin.Num("Held projectile timeout (real s, then discard)",1f)},
    typeof(ParryWindowNode));
   if(!db.ContainsKey("WHENPARRIED")){AlroTecPlugin.Add(db,"WHENPARRIED","When parried","Triggers",color,
    new List<NodeBlueprint.ConnectionType>{NodeBlueprint.ConnectionType.output,NodeBlueprint.ConnectionType.InputField,NodeBlueprint.ConnectionType.Target,NodeBlueprint.ConnectionType.StringValue,NodeBlueprint.ConnectionType.ObjectOutput},
    new List<NodeBlueprint.Field>{AlroTecPlugin.Drop("Watch",new[]{"Self as defender","Unit input as defender","Self as attacker","Unit input as attacker"}),AlroTecPlugin.Drop("Result",new[]{"Any successful parry","Perfect parry only","Normal parry only","Failed parry"}),AlroTecPlugin.Drop("Attack types",new[]{"Melee and projectiles","Melee only","Projectiles only"}),AlroTecPlugin.Drop("Unit output",new[]{"Attacker","Defender","Both"}),AlroTecPlugin.Drop("GameObject output",new[]{"Incoming attack","Contact point","Defender","Attacker"}),AlroTecPlugin.Num("Contact point lifetime (real s)",5f),AlroTecPlugin.Drop("Log matching events",new[]{"No","Yes"})},typeof(WhenParriedNode));
    // After it is added, the blueprint's type is switched to trigger so the editor treats it as an
    // event source rather than an action.
    db["WHENPARRIED"].type=NodeBlueprint.Type.trigger;}
   if(!db.ContainsKey("DEFLECTPROJECTILE"))AlroTecPlugin.Add(db,"DEFLECTPROJECTILE","Deflect projectile","Projectiles",color,
    new List<NodeBlueprint.ConnectionType>{NodeBlueprint.ConnectionType.trigger,NodeBlueprint.ConnectionType.output,NodeBlueprint.ConnectionType.Object,NodeBlueprint.ConnectionType.Target,NodeBlueprint.ConnectionType.StringValue},
    new List<NodeBlueprint.Field>{AlroTecPlugin.Drop("Direction",new[]{"Back to attacker","Reverse incoming","Reflect from contact normal","Defender facing","Connected target"}),AlroTecPlugin.Num("Incoming speed multiplier",1f),AlroTecPlugin.Num("Incoming damage multiplier",1f),AlroTecPlugin.Drop("Transfer team and ownership to defender",new[]{"Yes","No"}),AlroTecPlugin.Drop("Gravity",new[]{"Keep gravity","Gravity off"}),AlroTecPlugin.Drop("Homing",new[]{"Disable homing","Retarget to reflected target","Keep existing targeting"}),AlroTecPlugin.Num("Ignore defender after deflection (real s)",.12f),AlroTecPlugin.Num("Max reflections (0 = unlimited)",3f)},typeof(DeflectProjectileNode));
   if(!db.ContainsKey("PARRYPROPERTIES"))AlroTecPlugin.Add(db,"PARRYPROPERTIES","Parry properties","Weapons",color,
    new List<NodeBlueprint.ConnectionType>{NodeBlueprint.ConnectionType.trigger,NodeBlueprint.ConnectionType.output,NodeBlueprint.ConnectionType.TargetObjectInput,NodeBlueprint.ConnectionType.Target},
    new List<NodeBlueprint.Field>{AlroTecPlugin.Drop("Attacks to configure",new[]{"GameObject input","Self weapons","Unit input weapons"}),AlroTecPlugin.Drop("Parry rule",new[]{"Can be parried","Perfect parry only","Cannot be parried","Remove custom rule"}),AlroTecPlugin.Num("Max reflections (0 = unlimited)",3f),AlroTecPlugin.Drop("Include child attacks",new[]{"Yes","No"}),AlroTecPlugin.Drop("Reset current reflection count",new[]{"No","Yes"})},typeof(ParryPropertiesNode));
  }
 }
 [HarmonyPatch(typeof(NodeBlueprint),"Spawn")]
 public static class ParryDefaultsPatch
 {
  private static void Postfix(NodeBlueprint __instance,Node __result)
  {
   // Nodes whose key is not in Defaults are left untouched.
   string[] defaults;if(__result==null||__instance.key==null||!ParryReg.Defaults.TryGetValue(__instance.key,out defaults))return;
   // On a count mismatch no default is written at all, because writing by index would put values
   // into the wrong fields.
   if(__instance.fields.Count!=defaults.Length){ParryX.Warn("Default count mismatch: "+__instance.key);return;}
   for(int index=0;index<defaults.Length;index++)NodeFieldDefaults.Set(__result,index,defaults[index]);
  }
}
}
