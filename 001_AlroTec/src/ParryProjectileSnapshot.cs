/*
 * Records a projectile hierarchy's runtime settings so that a deflection can change them and later
 * put them back. Capture stores the values of the MoveTransform, every ProjectileHit (including
 * its private owner and team fields, read through reflection), the TeamHolders, Rigidbodies,
 * missile movers, SpellTargets and team-ignore components. RestoreProperties writes back the
 * non-motion settings. RestoreMotion writes back velocities and enable or kinematic flags. The two
 * restore steps are separate, so a caller can restore one without the other. Components destroyed
 * since the capture are skipped during restore.
 */
using System.Collections.Generic;using System.Reflection;using HarmonyLib;using Landfall.TABS;using UnityEngine;
namespace AlroTec
{
 internal sealed class ParryDeflectSettings
 {
  /// <summary>
  /// These defaults match the DEFLECTPROJECTILE defaults in ParryReg.
  /// </summary>
  internal string Direction="Back to attacker";internal float Speed=1,Damage=1,Protection=.12f;internal bool Transfer=true,GravityOff;internal string Homing="Disable homing";internal int Limit=3;
 }
 internal sealed class ParryProjectileSnapshot
 {
  /// <summary>
  /// AccessTools.Field returns null when the field does not exist, and every use of these fields
  /// checks for null before reading or writing.
  /// </summary>
  internal static readonly FieldInfo HitOwner=AccessTools.Field(typeof(ProjectileHit),"ownUnit");
  internal static readonly FieldInfo HitTeam=AccessTools.Field(typeof(ProjectileHit),"teamHolder");
  internal readonly List<HitState> Hits=new List<HitState>();internal readonly List<TeamState> Teams=new List<TeamState>();internal readonly List<RigState> Rigs=new List<RigState>();internal readonly List<MissileState> Missiles=new List<MissileState>();internal readonly List<TargetState> Targets=new List<TargetState>();internal readonly List<IgnoreState> Ignores=new List<IgnoreState>();
  internal MoveTransform Move;internal Vector3 Velocity;internal float Gravity;internal bool MoveEnabled;internal Unit Attacker;
  internal sealed class HitState{internal ProjectileHit Hit;internal float Damage,Force;internal bool CanHitOrigin;internal Unit Owner;internal TeamHolder CachedTeam;}
  internal sealed class TeamState{internal TeamHolder Holder;internal Team Team;internal GameObject Spawner;internal GameObject Weapon;internal Rigidbody Target;internal bool RootTeam;internal void Restore(){if(Holder==null)return;Holder.team=Team;Holder.spawner=Spawner;Holder.spawnerWeapon=Weapon;Holder.target=Target;Holder.getRootTeamOnAwake=RootTeam;}}
  internal sealed class RigState{internal Rigidbody Rig;internal Vector3 Velocity,Angular;internal bool Kinematic,Detect,Gravity;}
  internal sealed class MissileState{internal MoveTransformMissile Missile;internal bool Enabled;}
  internal sealed class TargetState{internal SpellTarget Target;internal Rigidbody Rig;internal bool OnStart;}
  internal sealed class IgnoreState{internal IDK.IgnoreProjectileForTeam Ignore;internal Team Team;}
  internal static ParryProjectileSnapshot Capture(GameObject root)
  {
   ParryProjectileSnapshot snapshot=new ParryProjectileSnapshot{Move=root.GetComponent<MoveTransform>(),Attacker=ParryX.Owner(root)};
   if(snapshot.Move!=null){snapshot.Velocity=snapshot.Move.velocity;snapshot.Gravity=snapshot.Move.gravity;snapshot.MoveEnabled=snapshot.Move.enabled;}
   // Unlike the captures below it, this call leaves out inactive ProjectileHits.
   foreach(ProjectileHit hit in root.GetComponentsInChildren<ProjectileHit>())snapshot.Hits.Add(new HitState{Hit=hit,Damage=hit.damage,Force=hit.force,CanHitOrigin=hit.canHitOrgUnit,Owner=HitOwner!=null?HitOwner.GetValue(hit) as Unit:null,CachedTeam=HitTeam!=null?HitTeam.GetValue(hit) as TeamHolder:null});
   foreach(TeamHolder team in root.GetComponentsInChildren<TeamHolder>(true))snapshot.RememberTeam(team);
   // Without a MoveTransform, Velocity takes the first Rigidbody velocity whose squared magnitude
   // is at least 0.000001; if every rig is slower than that, the last rig's velocity is kept.
   foreach(Rigidbody rig in root.GetComponentsInChildren<Rigidbody>()){snapshot.Rigs.Add(new RigState{Rig=rig,Velocity=rig.velocity,Angular=rig.angularVelocity,Kinematic=rig.isKinematic,Detect=rig.detectCollisions,Gravity=rig.useGravity});if(snapshot.Move==null&&snapshot.Velocity.sqrMagnitude<.000001f)snapshot.Velocity=rig.velocity;}
   foreach(MoveTransformMissile missile in root.GetComponentsInChildren<MoveTransformMissile>(true))snapshot.Missiles.Add(new MissileState{Missile=missile,Enabled=missile.enabled});
   foreach(SpellTarget target in root.GetComponentsInChildren<SpellTarget>(true))snapshot.Targets.Add(new TargetState{Target=target,Rig=target.rig,OnStart=target.setTargetOnStart});
   foreach(IDK.IgnoreProjectileForTeam ignore in root.GetComponentsInChildren<IDK.IgnoreProjectileForTeam>(true))snapshot.Ignores.Add(new IgnoreState{Ignore=ignore,Team=ignore.team});
   return snapshot;
  }
  /// <summary>
  /// Holders already recorded are ignored, so their first captured values survive later calls.
  /// </summary>
  internal void RememberTeam(TeamHolder team){foreach(TeamState state in Teams)if(state.Holder==team)return;Teams.Add(new TeamState{Holder=team,Team=team.team,Spawner=team.spawner,Weapon=team.spawnerWeapon,Target=team.target,RootTeam=team.getRootTeamOnAwake});}
  internal void RestoreProperties()
  {
   if(Move!=null)Move.gravity=Gravity;
   foreach(HitState hit in Hits)if(hit.Hit!=null){hit.Hit.damage=hit.Damage;hit.Hit.force=hit.Force;hit.Hit.canHitOrgUnit=hit.CanHitOrigin;if(HitOwner!=null)HitOwner.SetValue(hit.Hit,hit.Owner);if(HitTeam!=null)HitTeam.SetValue(hit.Hit,hit.CachedTeam);}
   foreach(TeamState team in Teams)team.Restore();
   foreach(MissileState missile in Missiles)if(missile.Missile!=null)missile.Missile.enabled=missile.Enabled;
   foreach(TargetState target in Targets)if(target.Target!=null){target.Target.rig=target.Rig;target.Target.setTargetOnStart=target.OnStart;}
   foreach(IgnoreState ignore in Ignores)if(ignore.Ignore!=null)ignore.Ignore.team=ignore.Team;
   // Gravity is treated as a property here, while kinematic state and velocity are handled in
   // RestoreMotion.
   foreach(RigState rig in Rigs)if(rig.Rig!=null)rig.Rig.useGravity=rig.Gravity;
  }
  internal void RestoreMotion()
  {
   if(Move!=null){Move.velocity=Velocity;Move.enabled=MoveEnabled;}
   // Kinematic state is set first, and velocities are written back only to rigs that end up
   // non-kinematic.
   foreach(RigState rig in Rigs)if(rig.Rig!=null){rig.Rig.isKinematic=rig.Kinematic;rig.Rig.detectCollisions=rig.Detect;if(!rig.Kinematic){rig.Rig.velocity=rig.Velocity;rig.Rig.angularVelocity=rig.Angular;}}
   // Missile enable flags are restored in both methods, so either restore alone brings them back.
   foreach(MissileState missile in Missiles)if(missile.Missile!=null)missile.Missile.enabled=missile.Enabled;
  }
 }
}
