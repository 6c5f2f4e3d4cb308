using System.Collections;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Restores a unit knocked down by TripUnitNode once its fall time has passed: released
    /// joints get their constraints back, then this component removes itself.
    /// </summary>
    public class TripRecovery : MonoBehaviour
    {
        private bool _releasedJoints;
        private float _releaseAt = -1f;
        private static readonly WaitForSeconds OneTick = new WaitForSeconds(0.25f);

        public void Begin(float duration, bool releasedJoints)
        {
            _releasedJoints = releasedJoints;
            // Example: duration 1 restores 1.25 s from now. Durations under 0.1 count as 0.1, and
            // the 0.25 s ticks can add up to 0.25 s more.
            _releaseAt = Time.time + Mathf.Max(0.1f, duration) + 0.15f;
            // A new trip replaces the pending restore, and the latest call decides whether joints
            // are restored.
            StopAllCoroutines();
            StartCoroutine(Restore());
        }

        private IEnumerator Restore()
        {
            while (Time.time < _releaseAt) yield return OneTick;

            // Joint constraints are restored unless a static animation is currently playing.
            if (_releasedJoints)
            {
                DataHandler d = GetComponentInChildren<DataHandler>();
                if (d == null || !d.playingStaticAnim)
                {
                    SetGlobalJointSettings joints = GetComponent<SetGlobalJointSettings>();
                    if (joints != null) joints.SetJointConstraints(false);
                }
            }

            // Removed even when the restore was skipped for a static animation.
            Destroy(this);
        }
    }
}
