/*
 * Holds one carcass's saved tint originals, hidden renderers, disabled colliders and spawned props
 * with their source points, plus three flags; it stores state only and has no behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// Per-instance visual bookkeeping for a carcass.
    /// </summary>
    internal sealed class VisualState
    {
        internal readonly List<TintOriginal> Originals = new List<TintOriginal>();
        internal readonly List<Renderer> HiddenRenderers = new List<Renderer>();
        internal readonly List<Collider> DisabledColliders = new List<Collider>();

        internal bool Tinted;
        internal bool Bones;
        internal bool PropsGrounded;

        internal readonly List<GameObject> Props = new List<GameObject>();

        internal readonly List<Vector3> PropSources = new List<Vector3>();
    }
}
