using System.Collections.Generic;

using UnityEngine;

namespace TheDeadRemain;

// The look and behaviour of one kind of bird.
internal sealed class BirdKind
{
    internal string Name;

    // The prefab the flying body is cloned from.
    internal GameObject FlyTemplate;

    // The landed body, for the kinds that have one.
    internal GameObject LandTemplate;

    internal EffectList Caw;
    internal float FlyLift;

    internal int ReadyFrame;
    internal float FlapSeconds = 2f;
    internal float SailSeconds = 1.5f;
    internal int FlapParam = -1;
    /// <summary>
    /// Views of this kind not in use, kept for reuse.
    /// </summary>
    internal readonly Stack<BirdView> Free = new();
    internal EffectList Death;
    internal DropTable Drops;

    // How high above the kill a drop is placed, and how much higher each further drop goes.
    internal float DropYOffset = 0.5f;
    /// <summary>
    /// With the defaults the third drop (i = 2) sits 0.5 + 0.6 = 1.1 m above the kill.
    /// </summary>
    internal float DropYStep = 0.3f;

    // The bird's hittable sphere.
    internal Vector3 HitCenter = new Vector3(0, 0.56f, 0);
    internal float HitRadius = 0.5f;
}
