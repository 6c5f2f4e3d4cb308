/*
 * Lets behaviour nodes change how fast units attack and later put the original values back.
 * AttackTuneNode reads its fields and picks units, then gets or adds an AttackTuner on each and
 * calls Apply before ConfigureMotion. AttackTuner records each weapon handler's original speed
 * multiplier and weapon cooldowns the first time it touches them. Restore writes those values back
 * in three cases: when RestoreAttackNode calls it, when a timed change ends with restore switched
 * on, or when the component is destroyed. AtkX holds the dropdown strings that the nodes compare
 * against.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>Per-unit attack attributes: sword swing speed, cooldown, with optional timed revert.</summary>
    public class AttackTuner : MonoBehaviour
    {
        /// <summary>
        /// Original values for one weapon handler; Weapons and Cooldowns are parallel lists, so
        /// Cooldowns[i] is the untouched cooldown of Weapons[i].
        /// </summary>
        class Snap
        {
            public WeaponHandler Handler;
            public float SpeedMult;
            public readonly List<Weapon> Weapons = new List<Weapon>();
            public readonly List<float> Cooldowns = new List<float>();
        }

        readonly List<Snap> _snaps = new List<Snap>();
        /// <summary>
        /// MeleeContinuation components this tuner has configured, kept so they can be switched off
        /// when the mode changes or on Restore.
        /// </summary>
        readonly List<MeleeContinuation> _motions = new List<MeleeContinuation>();
        float _until;
        bool _timed, _restoreOnFinish;

        internal void ConfigureMotion(string mode, float windup, float swingTime, string aim, float prediction, float force, bool keepFinish, bool debug)
        {
            // Any mode other than continue-from-pose releases every controller configured earlier
            // and configures none.
            if (mode != AtkX.SwingContinue)
            {
                foreach (MeleeContinuation old in _motions) if (old != null) old.DisableControl();
                _motions.Clear();
                return;
            }
            List<MeleeContinuation> now = new List<MeleeContinuation>();
            // Only weapons already recorded by Apply are covered, so a call before Apply, or after
            // Restore has cleared the snapshots, configures nothing.
            foreach (Snap sp in _snaps)
            {
                foreach (Weapon w in sp.Weapons)
                {
                    MeleeWeapon mw = w as MeleeWeapon;
                    if (mw == null) continue;
                    MeleeContinuation mc = mw.GetComponent<MeleeContinuation>();
                    // An existing controller on the weapon is reused and reconfigured rather than
                    // a second one being added.
                    if (mc == null) mc = mw.gameObject.AddComponent<MeleeContinuation>();
                    mc.Configure(mw, this, windup, swingTime, aim, prediction, force, keepFinish, debug);
                    if (!now.Contains(mc)) now.Add(mc);
                }
            }
            // Controllers from an earlier call that are not part of this one are disabled before
            // the tracked list is replaced.
            foreach (MeleeContinuation old in _motions)
                if (old != null && !now.Contains(old)) old.DisableControl();
            _motions.Clear();
            _motions.AddRange(now);
        }

        public void Apply(Unit u, float speedMult, float cooldownMult, float duration, bool restoreOnFinish)
        {
            if (u == null || u.data == null) return;
            WeaponHandler wh = u.data.weaponHandler;
            if (wh == null) wh = u.WeaponHandler;
            if (wh == null) return;

            // Repeat calls on the same handler keep the first snapshot, so multipliers always act
            // on the original values. With an original cooldown of 1 s, a call with 0.5 followed
            // by one with 0.2 leaves 0.2 s, not 0.1 s.
            Snap s = Find(wh);
            if (s == null)
            {
                // Snapshot the ORIGINAL values the first time we touch this weapon handler.
                s = new Snap();
                s.Handler = wh;
                s.SpeedMult = wh.attackSpeedMultiplier;
                // Only weapons held when the first snapshot is taken are recorded, and only those
                // are later tuned or restored.
                if (wh.rightWeapon != null) { s.Weapons.Add(wh.rightWeapon); s.Cooldowns.Add(wh.rightWeapon.internalCooldown); }
                if (wh.leftWeapon != null) { s.Weapons.Add(wh.leftWeapon); s.Cooldowns.Add(wh.leftWeapon.internalCooldown); }
                _snaps.Add(s);
            }

            // The speed value replaces the handler's multiplier outright rather than scaling the
            // current one.
            wh.attackSpeedMultiplier = speedMult;
            for (int i = 0; i < s.Weapons.Count; i++)
            {
                Weapon w = s.Weapons[i];
                if (w == null) continue;
                w.internalCooldown = Mathf.Max(0f, s.Cooldowns[i] * cooldownMult);
                if (cooldownMult <= 1e-3f) w.internalCounter = w.internalCooldown; // 0 = attack immediately
            }

            // The restore flag and the deadline belong to the whole tuner, so the latest Apply
            // sets them for every handler it holds.
            _restoreOnFinish = restoreOnFinish;
            // Example: duration 5 at game time 100 sets the deadline to 105; duration 0 means the
            // change lasts until Restore or destruction.
            if (duration > 0f) { _timed = true; _until = Time.time + duration; }
            else _timed = false;
            // Enabling the component lets Update check the deadline; Restore disables it again.
            enabled = true;
        }

        Snap Find(WeaponHandler wh)
        {
            for (int i = 0; i < _snaps.Count; i++) if (_snaps[i].Handler == wh) return _snaps[i];
            return null;
        }

        public void Restore()
        {
            foreach (MeleeContinuation mc in _motions)
                if (mc != null) mc.DisableControl();
            _motions.Clear();
            for (int i = 0; i < _snaps.Count; i++)
            {
                Snap s = _snaps[i];
                if (s.Handler != null) s.Handler.attackSpeedMultiplier = s.SpeedMult;
                for (int j = 0; j < s.Weapons.Count; j++)
                {
                    Weapon w = s.Weapons[j];
                    if (w == null) continue;
                    w.internalCooldown = s.Cooldowns[j];
                    // The counter is capped so that one built up under a longer tuned cooldown
                    // does not exceed the restored cooldown.
                    if (w.internalCounter > w.internalCooldown) w.internalCounter = w.internalCooldown;
                }
            }
            // Clearing the snapshots means the next Apply records the values current at that time
            // as the new originals.
            _snaps.Clear();
            _timed = false;
            enabled = false;
        }

        void Update()
        {
            if (_timed && Time.time >= _until)
            {
                // Without restore-on-finish the timer simply stops and the tuned values stay in
                // place.
                if (_restoreOnFinish) Restore(); else _timed = false;
            }
        }

        /// <summary>
        /// Destroying the component, for example along with its GameObject, puts the original
        /// values back first.
        /// </summary>
        void OnDestroy() { Restore(); }
    }

    /// <summary>Node: AttackTune — change attack speed / cooldown of selected units (and optionally self).</summary>
    public class AttackTuneNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string who = X.Get(fields, 0, "Self");
            // Fields are clamped to fixed ranges: the speed and cooldown multipliers to 0 through
            // 1000 (defaults 2 and 0.2), and the duration to 0 through 3600 seconds.
            float speed = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 1, 2f), 2f), 0f, 1000f);
            float cdMult = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 2, 0.2f), 0.2f), 0f, 1000f);
            float duration = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 3, 0f), 0f), 0f, 3600f);
            // Only the exact text "Yes" turns these options on; anything else counts as off.
            bool restore = X.Get(fields, 4, "Yes") == "Yes";
            string motion = X.Get(fields, 5, AtkX.SwingOriginal);
            float windup = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 6, 0.06f), 0.06f), 0f, 2f);
            // Swing time has a floor of 0.03 s, while windup, prediction and hit force may be
            // zero.
            float swingTime = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 7, 0.22f), 0.22f), 0.03f, 5f);
            string aim = X.Get(fields, 8, AtkX.AimTrack);
            float prediction = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 9, 0.08f), 0.08f), 0f, 0.5f);
            float hitForce = Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 10, 1f), 1f), 0f, 10f);
            bool finish = X.Get(fields, 11, AtkX.OnOffOn) == AtkX.OnOffOn;
            bool debug = X.Get(fields, 12, AtkX.OnOffOff) == AtkX.OnOffOn;

            Unit[] targets = Pick(who, unit, connections);
            int n = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                Unit u = targets[i];
                if (u == null || u.data == null) continue;
                AttackTuner t = u.gameObject.GetComponent<AttackTuner>();
                if (t == null) t = u.gameObject.AddComponent<AttackTuner>();
                // Apply has to run first, because ConfigureMotion works only on the weapons Apply
                // has just snapshotted.
                t.Apply(u, speed, cdMult, duration, restore);
                t.ConfigureMotion(motion, windup, swingTime, aim, prediction, hitForce, finish, debug);
                n++;
            }
            // Nothing is logged when no unit was changed.
            if (AlroTecPlugin.Log != null && n > 0)
                AlroTecPlugin.Log.LogInfo("(AttackTune) " + n + " 个单位：速度×" + speed.ToString("0.##") + " 冷却×" + cdMult.ToString("0.##") + " 时长" + duration.ToString("0.##") + "s motion=" + motion + " windup=" + windup.ToString("0.###") + " swing=" + swingTime.ToString("0.###") + " aim=" + aim);

            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        internal static Unit[] Pick(string who, Unit unit, List<Node.Connection> connections)
        {
            try
            {
                // The mode string must match an AtkX constant exactly; an unknown mode falls
                // through to the empty result.
                if (who == AtkX.WhoSelf) return X.Self(unit);
                if (who == AtkX.WhoTarget) return X.TargetUnits(connections, unit);
                if (who == AtkX.WhoMyTeam) return X.TeamUnits(unit, true);
                if (who == AtkX.WhoEnemyTeam) return X.TeamUnits(unit, false);
                if (who == AtkX.WhoEveryone) return SafeSearch.FindObjectsOfType<Unit>();
            }
            catch (Exception e) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(AttackTune) 选目标失败: " + e.Message); }
            // A failure while collecting units is logged as a warning and also yields an empty
            // array, so the node still fires its output.
            return new Unit[0];
        }
    }

    /// <summary>Node: RestoreAttack — undo AttackTune timing changes on selected units.</summary>
    public class RestoreAttackNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string who = X.Get(fields, 0, AtkX.WhoSelf);
            Unit[] targets = AttackTuneNode.Pick(who, unit, connections);
            int n = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                Unit u = targets[i];
                if (u == null) continue;
                AttackTuner t = u.gameObject.GetComponent<AttackTuner>();
                // Units that were never tuned have no AttackTuner and are skipped rather than
                // given one.
                if (t == null) continue;
                t.Restore();
                n++;
            }
            if (AlroTecPlugin.Log != null && n > 0) AlroTecPlugin.Log.LogInfo("(RestoreAttack) 已还原 " + n + " 个单位的攻击参数。");
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    public static class AtkX
    {
        public const string TabAction = "Action";
        public const string KeyAttackTune = "ATTACKTUNE";
        public const string KeyRestoreAttack = "RESTOREATTACK";

        /// <summary>
        /// These arrays can list constants declared below them because const values are fixed at
        /// compile time.
        /// </summary>
        public static readonly string[] WhoModes = new string[] { WhoSelf, WhoTarget, WhoMyTeam, WhoEnemyTeam, WhoEveryone };
        public static readonly string[] OnOff = new string[] { OnOffOff, OnOffOn };

        public const string WhoSelf = "Self";
        public const string WhoTarget = "Target unit";
        public const string WhoMyTeam = "All my team";
        public const string WhoEnemyTeam = "All enemy team";
        public const string WhoEveryone = "Everyone";
        public const string OnOffOff = "No";
        public const string OnOffOn = "Yes";
        public const string SwingOriginal = "Original motion";
        public const string SwingContinue = "Continue from current pose";
        public const string AimTrack = "Track target";
        public const string AimLock = "Lock at start";
    }
}
