/*
 * Carries hit contacts from the projectile hooks to on-hit watchers. OnHitContact is the record
 * built for each accepted hit. SkillProjectileHitHistory keeps the first contact of each frame.
 * OnHitProjectileListener decides whether a contact concerns its watcher and forwards it through
 * Publish, keeping its place in the shared Listeners set in step with binding, enabling and
 * release.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using AlroTec.IntegratedForce;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    internal sealed class OnHitContact
    {
        internal ProjectileHit Projectile;
        internal Vector3 Point;
        internal GameObject Object;
        internal Unit Unit;
        internal Unit Shooter;
        internal Transform Source;
        internal Transform Weapon;
        internal int Frame;
    }

    // Projectiles spawned by skill nodes carry their caster and spawn point until they are released.
    public sealed class SkillProjectileHitHistory : MonoBehaviour
    {
        internal Unit Caster;
        internal Transform Source;
        internal OnHitContact Contact;

        internal void Begin(Unit caster, Transform source) { Caster = caster; Source = source; Contact = null; }
        /// <summary>
        /// Keeps only the first contact of a frame; a later hit in the same frame does not replace
        /// it.
        /// </summary>
        internal void Remember(OnHitContact contact) { if (Contact == null || Contact.Frame != contact.Frame) Contact = contact; }
        internal void Clear(bool release) { Contact = null; if (release) { Caster = null; Source = null; } }
    }

    public sealed class OnHitProjectileListener : MonoBehaviour
    {
        internal OnHitWatcher Watcher;
        internal bool NativeProjectile;

        internal void Bind(OnHitWatcher watcher)
        {
            Watcher = watcher;
            // Native when it sits on a ProjectileHit, or when it is outside any unit and has a
            // ProjectileHit among its children.
            NativeProjectile = GetComponent<ProjectileHit>() != null || (GetComponentInParent<Unit>() == null && GetComponentInChildren<ProjectileHit>(true) != null);
            // Removing first keeps membership exact when rebinding to a watcher that no longer
            // listens for projectiles, or while disabled.
            OnHitProjectiles.Listeners.Remove(this);
            if (watcher != null && watcher.listenProjectile && isActiveAndEnabled) OnHitProjectiles.Listeners.Add(this);
        }

        internal bool Matches(OnHitContact contact)
        {
            if (contact.Projectile == null) return false;
            if (contact.Projectile.transform.IsChildOf(transform)) return true;
            if (contact.Shooter != null && gameObject == contact.Shooter.gameObject) return true;
            Unit owner = GetComponentInParent<Unit>();
            // A listener inside a different unit than the shooter matches only through the two
            // checks above; otherwise the spawn source or the shooter's weapon must lie under it.
            if (owner != null && owner != contact.Shooter) return false;
            return (contact.Source != null && contact.Source.IsChildOf(transform)) || (contact.Weapon != null && contact.Weapon.IsChildOf(transform));
        }

        internal void Notify(OnHitContact contact)
        {
            if (Watcher == null || !Watcher.isActiveAndEnabled || !Watcher.listenProjectile || Watcher.savedNode == null || Watcher.nodeRunner == null || !Watcher.nodeRunner.isActiveAndEnabled) return;
            // Hits on the watcher's own unit are never published; for non-native listeners,
            // neither are hits on objects that share a hierarchy with this listener's root.
            if (contact.Unit != null && contact.Unit == Watcher.unit) return;
            if (!NativeProjectile && contact.Object != null)
            {
                Transform target = contact.Object.transform;
                Transform owner = transform.root;
                if (target.IsChildOf(owner) || owner.IsChildOf(target)) return;
            }
            OnHitProjectiles.Publish.Invoke(Watcher, new object[] { contact.Point, contact.Object, contact.Unit });
        }

        internal void Release()
        {
            // Clears the hit filter, node references and armed flag, so any later Notify returns
            // early for this watcher.
            OnHitProjectiles.Listeners.Remove(this);
            if (Watcher != null)
            {
                HitFilter.Clear(Watcher);
                Watcher.savedNode = null;
                Watcher.nodeRunner = null;
                OnHitProjectiles.Armed.SetValue(Watcher, false);
            }
            Watcher = null;
        }

        private void OnEnable() { if (Watcher != null && Watcher.listenProjectile) OnHitProjectiles.Listeners.Add(this); }
        private void OnDisable() { OnHitProjectiles.Listeners.Remove(this); }
        private void OnDestroy() { OnHitProjectiles.Listeners.Remove(this); }
    }
}
