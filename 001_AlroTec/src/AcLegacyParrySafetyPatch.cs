/*
 * When the parry switch is on, replaces the parry node with a coroutine that works on each
 * connected projectile. Projectiles flagged to be destroyed on reflect are removed. Others are
 * sent back off the caster's torso, either by reflecting their velocity or by pushing their
 * rigidbody, and can get a slice effect. Each projectile has its own try, so one failure does not
 * stop the rest.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
namespace AlroTec {
[HarmonyPatch(typeof(ParryProjectile), "RunNode")]
public static class AcLegacyParrySafetyPatch {
 static bool Prefix(SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result) {
 if(!AcNodeFixes.Parry)return true;__result=Run(savedNode,unit,connections,fields,nodeRunner);return false;}
 static IEnumerator Run(SavedNode node,Unit caster,List<IDK.Node.Connection> connections,string[] fields,NodeRunner runner){
  // Without a torso nothing runs. Reflect and slice are on only when the fields read match those
  // exact labels.
  if(caster==null||caster.data==null||caster.data.torso==null)yield break;bool reflect=X.Get(fields,1,"Reflect")=="Reflect";bool slice=X.Get(fields,0,"Play Slice")=="Play Slice";
  foreach(GameObject projectile in AcNodeFixes.Objects(connections,caster)){if(projectile==null)continue;try{
   // The normal points from the projectile to the torso. When that is near zero it falls back to
   // the torso's forward, then to world forward, so Normalize and LookRotation get a usable
   // direction.
   Vector3 normal=caster.data.torso.position-projectile.transform.position;if(normal.sqrMagnitude<1e-6f)normal=caster.data.torso.forward;if(normal.sqrMagnitude<1e-6f)normal=Vector3.forward;normal.Normalize();
   // Pooled projectiles are released or deactivated instead of destroyed, and continue skips
   // reflection and the effect.
   ProjectileHit hit=projectile.GetComponent<ProjectileHit>();if(hit!=null&&hit.destroyOnRefect){if(hit.IsManagedByPool){if(hit.ReleaseSelf!=null)hit.ReleaseSelf();else projectile.SetActive(false);}else UnityEngine.Object.Destroy(projectile);continue;}
   // Example: velocity (10,0,0) reflected about normal (-1,0,0) gives (-10,0,0). Times 1.25 at 60
   // TPS and a random 0.4, that is (-5,0,0). The projectile then faces the new velocity.
   MoveTransform move=projectile.GetComponent<MoveTransform>();if(reflect&&move!=null){float timeScale=1;FixedTimeStepService fixedTime=ServiceLocator.GetService<FixedTimeStepService>();if(fixedTime!=null&&fixedTime.CurrentFixedTimeStep==FixedTimeStepService.FixedTimeStep._60TPS)timeScale=1.25f;Vector3 velocity=Vector3.Reflect(move.velocity,normal)*timeScale*UnityEngine.Random.Range(.3f,.5f);move.velocity=velocity;if(velocity.sqrMagnitude>1e-6f)projectile.transform.rotation=Quaternion.LookRotation(velocity);}
   else if(reflect){Rigidbody body=projectile.GetComponent<Rigidbody>();if(body!=null)body.AddForce(-300*(caster.data.torso.position-projectile.transform.position));}
   RaycastTrail trail=projectile.GetComponent<RaycastTrail>();if(trail!=null)trail.ignoredFrames=3;
   // The effect faces −normal, with its up taken from the cross product with the torso's forward,
   // or world up when they are parallel. It is removed after half a second.
   if(slice&&Main.sliceEffect!=null){Vector3 sliceNormal=-normal,side=Vector3.Cross(sliceNormal,caster.data.torso.forward);if(side.sqrMagnitude<1e-6f)side=Vector3.up;GameObject effect=UnityEngine.Object.Instantiate(Main.sliceEffect,projectile.transform.position,Quaternion.LookRotation(sliceNormal,side));CodeAnimation animation=effect.GetComponent<CodeAnimation>();if(animation!=null)animation.PlayIn();effect.AddComponent<RemoveAfterSeconds>().seconds=.5f;}
  }catch(System.Exception e){AcNodeFixes.Warn("Legacy parry",e);}}
  yield return AcNodeFixes.Tail(node,runner);}}
}
