using UnityEngine;

namespace TheDeadRemain;

// The sphere a shot at a bird lands on: a damaging hit from an attacker kills the bird.
internal sealed class BirdHitbox : MonoBehaviour, IDestructible
{
    // A flying bird is never a smaller target than this.
    internal const float FlyingRadius = 0.75f;

    internal Flock Flock;
    internal Bird Bird;
    internal SphereCollider Collider;
    private bool dead;
    private bool landed = true;

    internal void Bind(Flock flock, Bird bird)
    {
        this.Flock = flock;
        this.Bird = bird;
        dead = false;
        // landed is set true first so the SetLanded(false) below sees a change and writes the
        // flying radius.
        landed = true;

        // Forces the flying radius onto a pooled hitbox.
        SetLanded(false);
    }

    internal void Unbind()
    {
        this.Flock = null;
        this.Bird = null;
        // Marked dead so a pooled hitbox ignores hits until it is bound again.
        dead = true;
    }

    // The collider is on only while the bird is alive and birds are killable; its radius follows
    // whether the bird is sitting or flying, written only on a change.
    internal void SetLanded(bool value)
    {
        if (Collider == null) return;

        bool enabled = !dead && TdrConfig.BirdsKillable.Value;
        // Checked on every call, so switching BirdsKillable takes effect without a change of pose.
        if (Collider.enabled != enabled) Collider.enabled = enabled;

        if (landed == value) return;
        landed = value;
        Collider.radius = value ? LandedRadius : Mathf.Max(LandedRadius, FlyingRadius);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        try
        {
            if (dead || hit == null || this.Flock == null || this.Bird == null || !TdrConfig.BirdsKillable.Value) return;

            // Gone birds cannot be shot; birds on the ground can.
            if (Bird.State == BirdState.Gone) return;

            if (hit.GetTotalDamage() <= 0f) return;
            var attacker = hit.GetAttacker();
            if (attacker == null) return;

            // Set before the kill so a second hit on the same bird is ignored.
            dead = true;
            if (Collider != null) Collider.enabled = false;
            BirdKills.KillLocal(Flock, Bird, transform, attacker);
        }
        catch (System.Exception exception)
        {
            Plugin.LogOnce("bird-kill", "The Dead Remain: killing a bird threw ("
                + exception.GetType().Name + ": " + exception.Message + ").\n" + exception.StackTrace);
        }
    }

    internal float LandedRadius = 0.5f;
}
