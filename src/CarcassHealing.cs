/*
 * Support code for joint healing and its diagnostics. Loose skin bones are skin bones with no
 * rigidbody on themselves or on any ancestor up to the root. They are recorded at load with their
 * offset from a chosen body and later swapped for proxy transforms parented to that body, so the
 * skin moves with it. WorstJointGap and JointReport measure the distance between each live joint's
 * two anchor points, using the JointRest prefab table when one exists and the joints' live anchors
 * otherwise. The static counters total heals across all carcasses. The gap closing itself is in
 * CarcassJoints.cs and reuses the heal arrays declared here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// Gaps of 1 mm or less are not moved. A load heal over 2 cm rewrites the stored pose.
        /// Heals of 1 cm or more are logged. A heal over 10 cm refits skin bounds. Inert bodies are
        /// pulled back only when more than 1 × max(1, Size) metres from their rest spot.
        /// </summary>
        private const float HealEpsilon = 0.001f;
        private const float HealWriteMetres = 0.02f;
        private const float HealLogMetres = 0.01f;
        private const float RefitAfterHealMetres = 0.1f;
        private const float InertRepairSizes = 1f;

        /// <summary>
        /// Per-body scratch arrays sized to the body count and reused between heals: parent index,
        /// parent-first order, child list, live flag, the joint used, and saved child poses.
        /// </summary>
        private int[] healParent;
        private int[] healOrder;
        private int[] healChildren;
        private bool[] healLive;
        private CharacterJoint[] healJoint;
        private Vector3[] healChildPositions;
        private Quaternion[] healChildRotations;

        private bool healAfterStart;
        /// <summary>
        /// -1 means no heal has run on this carcass.
        /// </summary>
        private float lastHeal = -1f;
        private string lastHealWhere;

        // Run totals, read by the joint report: how often a heal had a gap to close, and the largest.
        internal static int HealsThisSession;
        internal static float LargestHealThisSession;

        private static readonly List<CharacterJoint> HealJoints = new List<CharacterJoint>();
        private static readonly List<SkinnedMeshRenderer> LooseSkinBuffer = new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Whether ReframeJointsIfScaled touched any joint; only the joint report reads it.
        /// </summary>
        private bool reframed;

        /// <summary>
        /// Bone offset relative to Body, captured at load. Proxy is created lazily by ProxyFor.
        /// </summary>
        private struct LooseBone
        {
            internal Transform Bone;
            internal Rigidbody Body;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal Transform Proxy;
        }

        /// <summary>
        /// Anchor is in Body's local space and Connected in Parent's; a zero distance between them
        /// is a closed joint.
        /// </summary>
        private struct GapJoint
        {
            internal CharacterJoint Joint;
            internal Rigidbody Body;
            internal Rigidbody Parent;
            internal Vector3 Anchor;
            internal Vector3 Connected;
        }

        private List<LooseBone> looseBones;

        private List<GapJoint> gapJoints;

        // How often a pose about to be followed on another peer was healed, and the worst gap that closed.
        private int followHeals;
        private float followHealWorst;

        /// <summary>
        /// The bodies' real pose, saved by HealFollowTarget and restored afterwards.
        /// </summary>
        private Vector3[] keepPositions;
        private Quaternion[] keepRotations;

        /// <summary>
        /// Collects every bone of every skin, inactive renderers included, that is an active
        /// descendant, not the root, not already recorded, and has no rigidbody above it. Each bone
        /// is paired with a body from FollowBodyFor. Position, rotation and per-axis scale ratio
        /// are stored in the body's local space: a bone of scale 2 under a body of scale 1 records
        /// 2.
        /// </summary>
        private void RecordLooseSkinBones()
        {
            looseBones = null;
            LooseSkinBuffer.Clear();
            GetComponentsInChildren<SkinnedMeshRenderer>(true, LooseSkinBuffer);
            for (int i = 0; i < LooseSkinBuffer.Count; i++)
            {
                SkinnedMeshRenderer skin = LooseSkinBuffer[i];
                Transform[] bones = skin != null ? skin.bones : null;
                for (int j = 0; bones != null && j < bones.Length; j++)
                {
                    Transform bone = bones[j];
                    if (bone == null || bone == transform || !bone.gameObject.activeInHierarchy || !bone.IsChildOf(transform) || HasBodyAbove(bone) || IsLooseBone(bone))
                    {
                        continue;
                    }
                    Rigidbody body = FollowBodyFor(bone);
                    if (body == null)
                    {
                        continue;
                    }
                    Transform bodyTransform = body.transform;
                    Vector3 boneScale = bone.lossyScale;
                    Vector3 bodyScale = bodyTransform.lossyScale;
                    if (looseBones == null)
                    {
                        looseBones = new List<LooseBone>();
                    }
                    looseBones.Add(new LooseBone
                    {
                        Bone = bone,
                        Body = body,
                        Position = bodyTransform.InverseTransformPoint(bone.position),
                        Rotation = Quaternion.Inverse(bodyTransform.rotation) * bone.rotation,
                        Scale = new Vector3(Ratio(boneScale.x, bodyScale.x), Ratio(boneScale.y, bodyScale.y), Ratio(boneScale.z, bodyScale.z))
                    });
                }
            }
            LooseSkinBuffer.Clear();
        }

        /// <summary>
        /// Checks the bone itself and each parent up to, and including, the carcass root.
        /// </summary>
        private bool HasBodyAbove(Transform bone)
        {
            for (Transform t = bone; t != null; t = t.parent)
            {
                if (t.GetComponent<Rigidbody>() != null)
                {
                    return true;
                }
                if (t == transform)
                {
                    break;
                }
            }
            return false;
        }

        private bool IsLooseBone(Transform bone)
        {
            if (looseBones == null)
            {
                return false;
            }
            for (int i = 0; i < looseBones.Count; i++)
            {
                if (looseBones[i].Bone == bone)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the first rigidbody among the bone's active descendants, if it is one of this
        /// carcass's bodies. Otherwise it picks the active body whose position is nearest the bone,
        /// or null when none is active.
        /// </summary>
        private Rigidbody FollowBodyFor(Transform bone)
        {
            Rigidbody below = bone.GetComponentInChildren<Rigidbody>(false);
            if (below != null && Array.IndexOf(bodies, below) >= 0)
            {
                return below;
            }
            Rigidbody nearest = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || !body.gameObject.activeInHierarchy)
                {
                    continue;
                }
                float distanceSqr = (body.transform.position - bone.position).sqrMagnitude;
                if (distanceSqr < bestSqr)
                {
                    bestSqr = distanceSqr;
                    nearest = body;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Replaces each recorded bone in every skin's bone list with its proxy. The bones property
        /// must be assigned back for the change to take effect. This runs again at each move start:
        /// existing proxies are reused, and a bone already replaced no longer matches, so repeated
        /// calls add nothing.
        /// </summary>
        private void SwapLooseSkinBones()
        {
            if (looseBones == null || looseBones.Count == 0)
            {
                return;
            }
            try
            {
                LooseSkinBuffer.Clear();
                GetComponentsInChildren<SkinnedMeshRenderer>(true, LooseSkinBuffer);
                int swapped = 0;
                for (int i = 0; i < LooseSkinBuffer.Count; i++)
                {
                    SkinnedMeshRenderer skin = LooseSkinBuffer[i];
                    if (skin == null)
                    {
                        continue;
                    }
                    Transform[] bones = skin.bones;
                    bool changed = false;
                    for (int j = 0; bones != null && j < bones.Length; j++)
                    {
                        if (bones[j] == null)
                        {
                            continue;
                        }
                        Transform proxy = ProxyFor(bones[j]);
                        if (proxy != null)
                        {
                            bones[j] = proxy;
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        skin.bones = bones;
                        swapped++;
                    }
                }
                LooseSkinBuffer.Clear();
                if (swapped > 0 && Plugin.LogEvents)
                {
                    Plugin.Event("skin " + Species + " " + Id + ": " + swapped + " skin(s) now follow their bodies (" + LooseBoneNames() + ")");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("loose-skin", "The Dead Remain: moving loose skin bones onto their bodies threw (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Creates the proxy on first use as a child of the body with the stored local offset.
        /// LooseBone is a struct, so the copy holding the new Proxy must be written back into the
        /// list.
        /// </summary>
        private Transform ProxyFor(Transform bone)
        {
            for (int i = 0; i < looseBones.Count; i++)
            {
                LooseBone loose = looseBones[i];
                if (loose.Bone != bone)
                {
                    continue;
                }
                if (loose.Proxy != null)
                {
                    return loose.Proxy;
                }
                if (loose.Body == null)
                {
                    return null;
                }
                Transform proxy = new GameObject("TDR_Skin_" + bone.name).transform;
                proxy.SetParent(loose.Body.transform, false);
                proxy.localPosition = loose.Position;
                proxy.localRotation = loose.Rotation;
                proxy.localScale = loose.Scale;
                loose.Proxy = proxy;
                looseBones[i] = loose;
                return proxy;
            }
            return null;
        }

        private string LooseBoneNames()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; looseBones != null && i < looseBones.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(looseBones[i].Bone != null ? looseBones[i].Bone.name : "?")
                    .Append(" -> ")
                    .Append(looseBones[i].Body != null ? looseBones[i].Body.name : "?");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Guarded division: a divisor near zero returns the value unchanged, so Ratio(2, 0) is 2.
        /// </summary>
        private static float Ratio(float value, float by)
        {
            if (Mathf.Abs(by) > 1e-6f)
            {
                return value / by;
            }
            return value;
        }

        /// <summary>
        /// Largest anchor-to-anchor distance across the cached joints, with "body -&gt; parent" as
        /// its name. Returns 0 and a null name when no joint qualifies. physicsPose measures from
        /// Rigidbody position and rotation instead of the transforms, which can differ until the
        /// next physics sync.
        /// </summary>
        internal float WorstJointGap(bool physicsPose, out string name)
        {
            name = null;
            if (gapJoints == null)
            {
                BuildGapJoints();
            }
            float worst = 0f;
            for (int i = 0; i < gapJoints.Count; i++)
            {
                GapJoint gap = gapJoints[i];
                if (gap.Joint == null || gap.Body == null || gap.Parent == null)
                {
                    continue;
                }
                Vector3 onBody = PointOn(gap.Body, gap.Anchor, physicsPose);
                Vector3 onParent = PointOn(gap.Parent, gap.Connected, physicsPose);
                float distance = (onBody - onParent).magnitude;
                if (distance > worst)
                {
                    worst = distance;
                    name = gap.Body.name + " -> " + gap.Parent.name;
                }
            }
            return worst;
        }

        /// <summary>
        /// The physics form scales the local anchor by the transform's lossy scale, then rotates
        /// and offsets it by the body's physics pose.
        /// </summary>
        private static Vector3 PointOn(Rigidbody body, Vector3 local, bool physicsPose)
        {
            if (!physicsPose)
            {
                return body.transform.TransformPoint(local);
            }
            return body.position + body.rotation * Vector3.Scale(local, body.transform.lossyScale);
        }

        /// <summary>
        /// Keeps only joints whose body and connected body both collide and are in the ragdoll's
        /// live set. Each anchor pair comes from the rest table by body and parent index, falling
        /// back to the joint's own anchors.
        /// </summary>
        private void BuildGapJoints()
        {
            gapJoints = new List<GapJoint>();
            if (bodies == null)
            {
                return;
            }
            Rigidbody[] live = LiveBodies();
            JointRest rest = JointRest.For(gameObject, bodies);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || !body.detectCollisions || Array.IndexOf(live, body) < 0)
                {
                    continue;
                }
                HealJoints.Clear();
                body.GetComponents<CharacterJoint>(HealJoints);
                for (int j = 0; j < HealJoints.Count; j++)
                {
                    CharacterJoint joint = HealJoints[j];
                    Rigidbody parent = joint != null ? joint.connectedBody : null;
                    if (parent == null || !parent.detectCollisions || Array.IndexOf(live, parent) < 0)
                    {
                        continue;
                    }
                    int parentIndex = Array.IndexOf(bodies, parent);
                    Vector3 anchor;
                    Vector3 connected;
                    if (rest == null || !rest.TryGet(i, parentIndex, out anchor, out connected))
                    {
                        anchor = joint.anchor;
                        connected = joint.connectedAnchor;
                    }
                    gapJoints.Add(new GapJoint { Joint = joint, Body = body, Parent = parent, Anchor = anchor, Connected = connected });
                }
            }
            HealJoints.Clear();
        }

        /// <summary>
        /// Builds a multi-line diagnostic: state, scale and prefab table; live joint gaps, largest
        /// first, plus up to four more of at least 1 cm; the largest anchor drift from the prefab;
        /// body, inert and piece counts; and heal history. The joint list is rebuilt first so the
        /// report reflects the current joints.
        /// </summary>
        internal string JointReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Species).Append(' ').Append(Id).Append(": ")
                .Append(Moving ? (Dragging || DraggedByOther ? "dragged" : "moving") : (Settled ? "settled" : "falling"))
                .Append(frozen ? ", frozen" : ", simulating")
                .Append(IsOwner ? ", owner" : ", not owner")
                .Append(", scale ")
                .Append(transform.localScale.x.ToString("0.###", CultureInfo.InvariantCulture));
            JointRest rest = JointRest.For(gameObject, bodies);
            if (rest != null)
            {
                sb.Append(" (prefab ").Append(rest.RootScale.x.ToString("0.###", CultureInfo.InvariantCulture)).Append(reframed ? ", joints re-made" : "").Append(')');
            }
            else
            {
                sb.Append(" (no prefab table: live anchors)");
            }
            sb.Append('\n');

            gapJoints = null;
            BuildGapJoints();
            List<KeyValuePair<float, string>> gaps = new List<KeyValuePair<float, string>>();
            for (int i = 0; i < gapJoints.Count; i++)
            {
                GapJoint gap = gapJoints[i];
                if (gap.Joint == null || gap.Body == null || gap.Parent == null)
                {
                    continue;
                }
                float distance = (PointOn(gap.Body, gap.Anchor, false) - PointOn(gap.Parent, gap.Connected, false)).magnitude;
                gaps.Add(new KeyValuePair<float, string>(distance, gap.Body.name + " -> " + gap.Parent.name));
            }
            // Sorts by gap in descending order.
            gaps.Sort((x, y) => y.Key.CompareTo(x.Key));
            sb.Append(gaps.Count).Append(" live joint(s); largest gap ").Append(gaps.Count > 0 ? Metres(gaps[0].Key) + " (" + gaps[0].Value + ")" : "-");
            for (int shown = 0, i = 1; i < gaps.Count && shown < 4; shown++, i++)
            {
                if (gaps[i].Key < HealLogMetres)
                {
                    break;
                }
                sb.Append(shown == 0 ? "; also " : ", ").Append(Metres(gaps[i].Key)).Append(" (").Append(gaps[i].Value).Append(')');
            }
            sb.Append('\n');

            if (rest != null)
            {
                float worstDrift = 0f;
                string worstName = null;
                for (int i = 0; i < gapJoints.Count; i++)
                {
                    GapJoint gap = gapJoints[i];
                    if (gap.Joint == null)
                    {
                        continue;
                    }
                    // Drift is how far the joint's live anchor sits from the rest-table anchor,
                    // converted into world units through each side's transform.
                    Vector3 bodyDrift = gap.Body.transform.TransformVector(gap.Joint.anchor - gap.Anchor);
                    Vector3 parentDrift = gap.Parent.transform.TransformVector(gap.Joint.connectedAnchor - gap.Connected);
                    float drift = Mathf.Max(parentDrift.magnitude, bodyDrift.magnitude);
                    if (drift > worstDrift)
                    {
                        worstDrift = drift;
                        worstName = gap.Body.name + " -> " + gap.Parent.name;
                    }
                }
                sb.Append("Largest joint anchor drift from the prefab: ").Append(Metres(worstDrift)).Append(worstName != null && worstDrift > HealEpsilon ? " (" + worstName + ")" : "").Append('\n');
            }

            // Inert means a body that no longer collides or is not in the ragdoll's live set.
            int inert = 0;
            Rigidbody[] live = LiveBodies();
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null && (!bodies[i].detectCollisions || Array.IndexOf(live, bodies[i]) < 0))
                {
                    inert++;
                }
            }
            sb.Append(bodies.Length).Append(" bodies, ").Append(inert).Append(" inert (Dismemberment), ").Append(islandCount > 1 ? islandCount + " pieces" : "one piece");
            if (looseBones != null && looseBones.Count > 0)
            {
                sb.Append("; skin bones following a body: ").Append(LooseBoneNames());
            }
            sb.Append('\n');
            sb.Append("Last heal here: ").Append(lastHeal >= 0f ? Metres(lastHeal) + " (" + lastHealWhere + ")" : "none")
                .Append("; this session ").Append(HealsThisSession).Append(" heal(s), largest ").Append(Metres(LargestHealThisSession));
            if (followHeals > 0)
            {
                sb.Append("\nPoses healed before following them (last move followed here): ").Append(followHeals).Append(", largest ").Append(Metres(followHealWorst));
            }
            return sb.ToString();
        }

        private static string Metres(float value)
        {
            return value.ToString("0.000", CultureInfo.InvariantCulture) + " m";
        }
    }
}
