// Stand-in of the game's code-driven animation (used by the slice effect): curves that scale or
// rotate the object over time once it is played in.
using System;
using UnityEngine;

/// <summary>
/// Plays code-driven scale or rotation curves on the object. PlayIn resets the clock. Update
/// advances it by scaled or unscaled frame time times animationSpeed, and Apply evaluates every
/// animating curve. Play stops once the clock passes each curve's last key. UV entries set no
/// transform.
/// </summary>
[Serializable]
public class CodeAnimationInstance
{
    public enum AnimationUse { Animating, None }
    public enum AnimationType { Scaling, Rotating, UV }
    public AnimationUse animationUse;
    public AnimationType animationType;
    public AnimationCurve curve = new AnimationCurve();
    public float multiplier = 1f;
    public Vector3 direction = Vector3.forward;
}

public class CodeAnimation : MonoBehaviour
{
    public CodeAnimationInstance[] animations = new CodeAnimationInstance[0];
    public bool playInOnAwake;
    public float animationSpeed = 1f;
    public bool useTimeScale = true;
    public bool IsPlaying;
    private float m_time;

    private void Awake() { if (playInOnAwake) PlayIn(); }

    public void PlayIn() { IsPlaying = true; m_time = 0f; Apply(); }

    private void Update()
    {
        if (!IsPlaying) return;
        m_time += (useTimeScale ? Time.deltaTime : Time.unscaledDeltaTime) * animationSpeed;
        Apply();
    }

    private void Apply()
    {
        bool running = false;
        foreach (CodeAnimationInstance a in animations)
        {
            if (a == null || a.animationUse != CodeAnimationInstance.AnimationUse.Animating || a.curve == null || a.curve.length == 0) continue;
            float value = a.curve.Evaluate(m_time);
            if (a.animationType == CodeAnimationInstance.AnimationType.Scaling) transform.localScale = Vector3.one * value * a.multiplier;
            if (a.animationType == CodeAnimationInstance.AnimationType.Rotating) transform.localRotation = Quaternion.Euler(a.direction * value);
            running |= m_time < a.curve[a.curve.length - 1].time;
        }
        IsPlaying = running;
    }
}

/// <summary>The texture offset a UV animation moves along.</summary>
public class CodeAnimationUV : MonoBehaviour
{
    public Vector2 offset;
}
