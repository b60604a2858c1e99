using System;
using System.Collections.Generic;

using UnityEngine;

namespace TheDeadRemain
{
    // What a carcass's ragdoll looks like before anyone has touched it, read from the PREFAB.
    //
    // Each body's CharacterJoint.anchor is where that mass sits in its own space and .connectedAnchor is
    // where the joint holds its connected body when the mass is home, so the prefab's designed gap
    // between neighbours can be compared with the same gap on a live instance.
    //
    // Keyed on the prefab name: the measurement is the same for every instance of it.
    internal sealed class JointRest
    {
        internal string[] Names;
        // Parent[i] is the index into Names of the body whose joint hangs bone i, or -1 when the
        // joint points outside the ragdoll.
        internal int[] Parent;
        // Anchor[i] / Rest[i] are bone i's own .anchor and .connectedAnchor as the prefab authored
        // them: where the mass sits and where the joint wants it, each in its own body.
        internal Vector3[] Anchor;
        internal Vector3[] Rest;

        // What the prefab authored as its root scale.
        internal Vector3 RootScale = Vector3.one;

        /// <summary>
        /// Null results are cached too, so a prefab that is missing or failed to read is not looked
        /// up again on every call.
        /// </summary>
        private static readonly Dictionary<string, JointRest> Cache =
            new Dictionary<string, JointRest>();

        private static readonly List<CharacterJoint> JointBuffer = new List<CharacterJoint>();

        // The authored data for one instance's prefab, or null when there is none to trust.
        // bodies is the instance's own array; its names must match the prefab's or nothing is
        // returned. A failure reading the prefab is logged once per prefab and treated as
        // "nothing to trust".
        internal static JointRest For(GameObject instance, Rigidbody[] bodies)
        {
            if (instance == null || bodies == null) return null;
            string key = Utils.GetPrefabName(instance);
            JointRest rest;
            if (!Cache.TryGetValue(key, out rest))
            {
                try
                {
                    GameObject prefab = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(key) : null;
                    rest = prefab != null ? Build(prefab) : null;
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("joint-rest-" + key,
                        "The Dead Remain: reading the joints of " + key + " threw (" + e.Message
                        + "); its joints are checked against their live anchors.");
                    rest = null;
                }
                // Only cached once ZNetScene exists; before that the prefab is looked up again later.
                if (ZNetScene.instance != null) Cache[key] = rest;
            }
            // The names are checked on every call, since each instance brings its own body array.
            if (rest == null || !rest.Matches(bodies)) return null;
            return rest;
        }

        internal static void Clear()
        {
            Cache.Clear();
        }

        private static JointRest Build(GameObject prefab)
        {
            // includeInactive: bodies on disabled objects are read as well, so a ragdoll kept
            // inactive in the prefab is still measured.
            Rigidbody[] source = prefab.GetComponentsInChildren<Rigidbody>(true);
            int n = source.Length;
            // Maps each body to its position in source, so a joint's connectedBody can be turned
            // into a bone index.
            Dictionary<Rigidbody, int> index = new Dictionary<Rigidbody, int>(n);
            for (int i = 0; i < n; i++)
                if (source[i] != null) index[source[i]] = i;

            JointRest rest = new JointRest
            {
                Names = new string[n],
                Parent = new int[n],
                Anchor = new Vector3[n],
                Rest = new Vector3[n],
                RootScale = prefab.transform.localScale
            };
            for (int i = 0; i < n; i++)
            {
                // -1 remains when none of the body's joints connects to another body of this
                // ragdoll.
                rest.Parent[i] = -1;
                if (source[i] == null) continue;
                rest.Names[i] = source[i].name;

                // The first of the body's own joints that connects to another body of the ragdoll.
                JointBuffer.Clear();
                source[i].GetComponents<CharacterJoint>(JointBuffer);
                for (int k = 0; k < JointBuffer.Count; k++)
                {
                    CharacterJoint joint = JointBuffer[k];
                    if (joint == null || joint.connectedBody == null) continue;
                    int parent;
                    if (!index.TryGetValue(joint.connectedBody, out parent)) continue;
                    // A joint connected to its own body gives no neighbour gap and is skipped.
                    if (parent == i) continue;
                    rest.Parent[i] = parent;
                    rest.Anchor[i] = joint.anchor;
                    // with autoConfigureConnectedAnchor the authored connectedAnchor is not used, so
                    // resolve it the way the solver does: where the mass sits, carried into the
                    // connected body's own space by the pair's pose.
                    rest.Rest[i] = joint.autoConfigureConnectedAnchor
                        ? joint.connectedBody.transform.InverseTransformPoint(
                            source[i].transform.TransformPoint(joint.anchor))
                        : joint.connectedAnchor;
                    // Only the first qualifying joint is kept; any later joints on the body are
                    // ignored.
                    break;
                }
            }
            JointBuffer.Clear();
            return rest;
        }

        // Whether the instance's bodies are the very ragdoll the prefab was read from.
        private bool Matches(Rigidbody[] bodies)
        {
            // The match is by count, then name by name in order. The same names in another order
            // do not match.
            if (bodies.Length != Names.Length) return false;
            for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] == null || bodies[i].name != Names[i]) return false;
            return true;
        }

        // The bone's measurements, when parent is its parent under the SAME joint the prefab authored, else
        // false.
        internal bool TryGet(int bone, int parent, out Vector3 anchor, out Vector3 connected)
        {
            anchor = Vector3.zero;
            connected = Vector3.zero;
            // The parent must be exactly the authored one. parent = -1 matches a bone whose joint
            // points outside, and it yields zero vectors.
            if (bone < 0 || bone >= Parent.Length || Parent[bone] != parent) return false;
            anchor = Anchor[bone];
            connected = Rest[bone];
            return true;
        }
    }
}
