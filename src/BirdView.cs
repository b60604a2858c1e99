using UnityEngine;

namespace TheDeadRemain;

// A bird's look: its flying body and, for the kinds that have one, its landed body.
internal sealed class BirdView
{
    internal BirdKind Kind;
    internal GameObject Root;
    internal Transform T;
    internal GameObject Fly;

    // Only for the kinds with a landed body.
    internal GameObject Land;
    internal Animator Animator;
    internal BirdHitbox Hitbox;

    private bool landed;
    private int flapping = -1;
    private float animSpeed = -1f;
    private float scale = -1f;

    internal void Reset()
    {
        // The cached values go back to -1 so the next set always writes to the pooled animator and
        // transform.
        landed = false;
        flapping = -1;
        animSpeed = -1f;
        scale = -1f;
        if (Fly != null) Fly.SetActive(true);
        if (Land != null) Land.SetActive(false);
    }

    internal void SetLanded(bool value)
    {
        // The hitbox is told on every call, so it follows the pose and BirdsKillable.
        if (Hitbox != null) Hitbox.SetLanded(value);
        if (landed == value) return;
        landed = value;
        // A kind without a landed body only flips the flag, which still stops flap and speed
        // changes while sitting.
        if (Land == null) return;
        Land.SetActive(value);
        if (Fly != null) Fly.SetActive(!value);

        // Taking off again starts on the flying body's natural tempo, not on a pace already ramped
        // down for sitting still.
        if (!value)
        {
            flapping = -1;
            animSpeed = -1f;
        }
    }

    // Set only on a change, and only while airborne.
    internal void SetFlapping(bool value)
    {
        int resolved = value ? 1 : 0;
        if (flapping == resolved || landed || Animator == null) return;
        // Nothing is set, and the change is not recorded, when HasFlapping is false for this kind
        // and animator.
        if (!BirdKinds.HasFlapping(Kind, Animator)) return;
        flapping = resolved;
        Animator.SetBool(BirdKinds.FlappingHash, value);
    }

    // Set only on a real change, and only while airborne.
    internal void SetAnimSpeed(float value)
    {
        if (Animator == null || landed || Mathf.Abs(animSpeed - value) < 0.01f) return;
        animSpeed = value;
        Animator.speed = value;
    }

    // Written only on a real change: a bird that never grows never writes.
    internal void SetScale(float value)
    {
        if (Mathf.Abs(scale - value) < 0.001f) return;
        scale = value;
        T.localScale = new Vector3(value, value, value);
    }
}
