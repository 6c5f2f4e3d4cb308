/*
 * Runtime behaviour for legacy node keys. It spawns advanced projectiles, whose force a prefix on
 * ProjectileHit.AddForceToTarget can replace. It also recolours objects, and raises a dealt-damage
 * trigger through a static listener list fed by a postfix on HealthHandler.TakeDamage. Save and
 * spawn template nodes share a static dictionary that is emptied whenever any scene unloads.
 */
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace AlroTec
{
    public sealed class LegacyAdvancedProjectileNode : IBehaviorNode
    {
        public override ValuePool GetValuePool(SavedNode n, Unit u, List<Node.Connection> c, string[] f) { return n.GetValuePool(u); }
        public override IEnumerator RunNode(SavedNode n, Unit u, List<Node.Connection> c, string[] f, NodeRunner r)
        {
            // Nothing spawns without a caster and a projectile found under the name in field 0.
            // Tail still runs.
            ValuePool output = n.GetValuePool(u); output.ClearValues(); GameObject prefab;
            if (u != null && Main.Projectiles != null && Main.Projectiles.TryGetValue(X.Get(f,0,""), out prefab) && prefab != null)
            {
                // When the count policy refuses the request, count becomes 0 and each source loop
                // does nothing.
                float requested = X.Num(f,2,1f); int count = AcParticleCountPolicy.CanRun(requested)?(int)requested:0; int batch=0;
                foreach (GameObject source in AcNodeFixes.Objects(c, u)) { if (source == null) continue; for(int i=0;i<count;i++)
                {
                    if(source==null || u==null || r==null) break; GameObject instance=null;
                    try {
                        // By default the projectile follows the source's forward direction. Any
                        // field 9 value other than "Don't" aims at the caster's main target
                        // instead.
                        Vector3 direction = source.transform.forward; Unit target = AimX.MainTargetUnit(u); if(X.Get(f,9,"Don't")!="Don't" && target!=null) { Vector3 aim=target.transform.position-source.transform.position; direction=aim.normalized; }
                        // If the target sits exactly at the source, the zero direction falls back
                        // to forward.
                        if(direction.sqrMagnitude<0.000001f) direction=source.transform.forward;
                        // Without the spawn manager service, spawning for this source stops.
                        if(ServiceLocator.GetService<TFBGames.ProjectilesSpawnManager>()==null) break;
                        // Spread is scaled by 0.01 times a random point in the unit sphere.
                        // Example: spread 10 tilts the direction by up to 0.1 units.
                        Vector3 jitter = direction + 0.01f*EffectObjectX.Finite(X.Num(f,3,0f),0f)*UnityEngine.Random.insideUnitSphere; if(jitter.sqrMagnitude<0.000001f)jitter=direction;
                        // A null spawn skips to the next copy without advancing the batch counter.
                        instance = ProjectileSpawnOptions.SpawnUnpooled(prefab, source.transform.position, Quaternion.LookRotation(jitter), u, direction, source.transform.forward); if(instance==null) continue;
                        // Damage -1 means keep the prefab's damage. Force 0 means no change to
                        // force.
                        float dmg=EffectObjectX.Finite(X.Num(f,1,-1f),-1f),force=EffectObjectX.Finite(X.Num(f,7,0f),0f);
                        foreach(ProjectileHit h in instance.GetComponentsInChildren<ProjectileHit>(true)) {
                            if(dmg>=0f)h.damage=dmg;
                            // With "Mass affected", the force goes into ProjectileHit.force.
                            if(force>0f && X.Get(f,8,"")=="Mass affected")h.force=force;
                        }
                        // Any other force mode adds a marker that LegacyProjectileForcePatch reads
                        // on impact.
                        if(force>0f && X.Get(f,8,"")!="Mass affected") instance.AddComponent<LegacyProjectileForce>().Amount=force;
                        MoveTransform move=instance.GetComponent<MoveTransform>(); if(move!=null)
                        {
                            // Any gravity above -998 replaces the prefab's gravity, so the -999
                            // default leaves it unchanged.
                            move.UpdateVelMultiplier(EffectObjectX.Finite(X.Num(f,4,1f),1f)); float g=EffectObjectX.Finite(X.Num(f,5,-999f),-999f); if(g>-998f)move.gravity=g;
                        }
                        // A positive radius turns on sphere casts against units with that radius.
                        // The default is 1.
                        float straight=EffectObjectX.Finite(X.Num(f,6,1f),1f); RaycastTrail trail=instance.GetComponent<RaycastTrail>(); if(trail!=null && straight>0f) { trail.useSphereCastOnUnits=true; trail.radius=straight; }
                        // "Other team only" stores the caster's own team in the component, and
                        // "Same team only" stores the other team. An existing component is reused.
                        string team=X.Get(f,10,"Both teams"); if(team!="Both teams") { IgnoreProjectileForTeam ignore=instance.GetComponent<IgnoreProjectileForTeam>()??instance.AddComponent<IgnoreProjectileForTeam>(); ignore.team=team=="Other team only"?u.Team:TeamUtlity.GetOtherTeam(u.Team); }
                        // Only renderers are turned off, so the projectile still moves and hits.
                        if(X.Get(f,11,"")=="Hide visual") foreach(Renderer renderer in instance.GetComponentsInChildren<Renderer>(true)) renderer.enabled=false;
                        output.AddValue<GameObject>(instance);
                    }
                    catch(Exception ex)
                    {
                        if(instance!=null) UnityEngine.Object.Destroy(instance);
                        AcNodeFixes.Warn("Legacy advanced projectile",ex);
                    }
                    if((++batch)%32==0) yield return null;
                } }
            }
            yield return AcNodeFixes.Tail(n, r);
        }
    }
    /// <summary>
    /// Marker holding the velocity-change amount for LegacyProjectileForcePatch.
    /// </summary>
    public sealed class LegacyProjectileForce : MonoBehaviour { internal float Amount; }
    [HarmonyPatch(typeof(ProjectileHit), "AddForceToTarget")]
    internal static class LegacyProjectileForcePatch
    {
        /// <summary>
        /// Returning false skips the original force code. Example: Amount 10 and m 0.5 give a
        /// velocity change of 5 along the hit's forward direction. Without a marker or rigidbody,
        /// the original runs.
        /// </summary>
        static bool Prefix(ProjectileHit __instance, Rigidbody rig, float m)
        {
            LegacyProjectileForce force = __instance.GetComponentInParent<LegacyProjectileForce>(); if(force==null || rig==null) return true;
            rig.AddForce(__instance.transform.forward*force.Amount*m,ForceMode.VelocityChange); return false;
        }
    }
    public sealed class LegacyForceColorNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode n, Unit u, List<Node.Connection> c, string[] f, NodeRunner r)
        {
            // The node only applies colour to children, with Change switched off whatever the
            // fields say.
            ColorEditSettings settings=ColorEditSettings.Read(f,false); settings.Change=false; settings.Children=true;
            foreach(GameObject o in AcNodeFixes.Objects(c,u)) if(o!=null) ColorEditing.Apply(o,settings);
            yield return AcNodeFixes.Tail(n,r);
        }
    }
    public sealed class LegacyDealtDamageNode : ITriggerNode
    {
        public override void StartFrame(SavedNode n, Unit u, List<Node.Connection> c, string[] f, NodeRunner r)
        {
            if(n==null || u==null || r==null) return;
            // A runner keeps one listener per node, so running again only updates the owner.
            foreach(DealtDamageListener existing in r.GetComponents<DealtDamageListener>()) if(existing.Node==n) { existing.Owner=u; return; }
            DealtDamageListener listener=r.gameObject.AddComponent<DealtDamageListener>(); listener.Node=n; listener.Owner=u; listener.Runner=r;
        }
        /// <summary>
        /// Nothing per frame; the listener reacts to damage events.
        /// </summary>
        public override void EveryFrame(SavedNode n, Unit u, List<Node.Connection> c, string[] f, NodeRunner r) { }
    }
    public sealed class DealtDamageListener : MonoBehaviour
    {
        /// <summary>
        /// Node whose pool is filled, runner that continues the chain, and the unit whose damage
        /// counts.
        /// </summary>
        internal SavedNode Node; internal NodeRunner Runner; internal Unit Owner;
        private void OnEnable()
        {
            // Only enabled listeners are in the list, so a disabled runner gets no events.
            Listeners.Add(this);
        }
        private void OnDisable()
        {
            Listeners.Remove(this);
        }
        static readonly List<DealtDamageListener> Listeners=new List<DealtDamageListener>();
        internal static void Publish(Unit damager,Unit victim)
        {
            // Iterates over a copy, so listeners enabling or disabling during dispatch do not
            // disturb the loop.
            foreach(DealtDamageListener listener in Listeners.ToArray())
            {
                // Only listeners whose owner dealt this damage fire.
                if(listener==null || listener.Owner!=damager || listener.Node==null || listener.Runner==null) continue;
                // The pool holds the victim as both a Unit and a GameObject. With no victim, it
                // stays empty but the chain still runs.
                ValuePool output=listener.Node.GetValuePool(damager); output.ClearValues(); if(victim!=null){output.AddValue<Unit>(victim); output.AddValue<GameObject>(victim.gameObject);}
                // The chain runs as a coroutine on the listener's runner.
                listener.Runner.StartCoroutine(AcNodeFixes.Tail(listener.Node,listener.Runner));
            }
        }
    }
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new[]{typeof(float),typeof(Vector3),typeof(Unit),typeof(DamageType)})]
    internal static class LegacyDealtDamagePatch
    {
        // Only positive damage with a known damager is published. The victim is looked up from the
        // damaged object's parents.
        static void Postfix(HealthHandler __instance,float damage,Unit damager) { if(damage>0f && damager!=null) DealtDamageListener.Publish(damager,__instance.GetComponentInParent<Unit>()); }
    }
    internal static class LegacyTemplates
    {
        /// <summary>
        /// Maps a name from field 0 to the captured object that spawn nodes copy.
        /// </summary>
        internal static readonly Dictionary<string,GameObject> Templates=new Dictionary<string,GameObject>();
        static LegacyTemplates()
        {
            // Every scene unload destroys and forgets all templates, so they last only until the
            // next unload.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += delegate{ foreach(GameObject template in Templates.Values) if(template!=null) RuntimeObjectTemplate.DestroyOwned(template); Templates.Clear(); };
        }
    }
    public sealed class LegacySaveTemplateNode : IBehaviorNode
    {
        public override ValuePool GetValuePool(SavedNode n,Unit u,List<Node.Connection> c,string[] f) { return n.GetValuePool(u); }
        public override IEnumerator RunNode(SavedNode n,Unit u,List<Node.Connection> c,string[] f,NodeRunner r)
        {
            ValuePool output=n.GetValuePool(u);output.ClearValues();string key=X.Get(f,0,"");foreach(GameObject source in AcNodeFixes.Objects(c,u)) if(source!=null)
            {
                GameObject template=null;
                // DontDestroyOnLoad keeps the capture alive across loads. An older template under
                // the same key is destroyed before being replaced, so with several sources the
                // last one wins. Setting template to null keeps the stored copy out of the finally
                // block.
                try{template=MoldVault.Capture(source);UnityEngine.Object.DontDestroyOnLoad(template);if(LegacyTemplates.Templates.TryGetValue(key,out GameObject old)&&old!=null)RuntimeObjectTemplate.DestroyOwned(old);LegacyTemplates.Templates[key]=template;template=null;}
                catch(Exception ex){AcNodeFixes.Warn("Legacy template capture",ex);}
                finally{if(template!=null)RuntimeObjectTemplate.DestroyOwned(template);}
            }
            yield return AcNodeFixes.Tail(n,r);
        }
    }
    public sealed class LegacySpawnTemplateNode : IBehaviorNode
    {
        public override ValuePool GetValuePool(SavedNode n,Unit u,List<Node.Connection> c,string[] f) { return n.GetValuePool(u); }
        public override IEnumerator RunNode(SavedNode n,Unit u,List<Node.Connection> c,string[] f,NodeRunner r)
        {
            ValuePool output=n.GetValuePool(u);output.ClearValues();GameObject template;
            // An unknown key or a destroyed template spawns nothing, and Tail still runs.
            if(LegacyTemplates.Templates.TryGetValue(X.Get(f,0,""),out template)&&template!=null)
            foreach(GameObject source in AcNodeFixes.Objects(c,u)) if(source!=null)
            {
                // Uses the template's own Spawn when it has a RuntimeObjectTemplate and plain
                // instantiation otherwise. A copy created outside the active scene is moved into
                // it. The copy is then activated and its particles are played. Setting instance to
                // null keeps the finished copy out of the cleanup in finally.
                GameObject instance=null;try{RuntimeObjectTemplate rt=template.GetComponent<RuntimeObjectTemplate>();instance=rt!=null?rt.Spawn(source.transform.position,source.transform.rotation):ObjectConstruction.Instantiate<GameObject>(template,source.transform.position,source.transform.rotation);var active=UnityEngine.SceneManagement.SceneManager.GetActiveScene();if(instance.scene.IsValid()&&active.IsValid()&&instance.scene!=active)UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(instance,active);ObjectConstruction.SetActive(instance,true);foreach(ParticleSystem p in instance.GetComponentsInChildren<ParticleSystem>(true))p.Play();output.AddValue<GameObject>(instance);instance=null;}catch(Exception ex){AcNodeFixes.Warn("Legacy template spawn",ex);}finally{if(instance!=null)RuntimeObjectTemplate.DestroyOwned(instance);}
            }
            yield return AcNodeFixes.Tail(n,r);
        }
    }
}
