/*
 * Groups a carcass's bodies into islands, which are sets of live, colliding bodies linked by
 * CharacterJoints. BuildIslands runs a union-find over the joints and records each body's island
 * root, each island's mass, the island count and the heaviest island. LiveCenter, MovePosition,
 * the blood trail, the follow parent table and LOD fitting read these results. Rebuilding islands
 * clears gapJoints and followParent so those caches are rebuilt against the new grouping.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// Static body-to-index map shared by all carcasses, cleared before and after each use.
        /// </summary>
        private static readonly Dictionary<Rigidbody, int> BodyIndex = new Dictionary<Rigidbody, int>();

        /// <summary>
        /// islandOf holds each body's root index, or -1 for a body in no island; islandMass is
        /// indexed by root. mainIsland is -1 until a build finds any live body.
        /// </summary>
        private int[] islandOf;
        private float[] islandMass;
        private int islandCount;
        private int mainIsland = -1;

        /// <summary>
        /// Live, colliding bodies become their own parent; all others stay at -1 and are never
        /// joined. Joints to excluded bodies are ignored. For example, with bodies 0..3, joints 1→0
        /// and 2→1, and body 3 inert, the result is islandOf [0,0,0,-1], islandCount 1 and
        /// mainIsland 0.
        /// </summary>
        private void BuildIslands()
        {
            gapJoints = null;
            followParent = null;
            Rigidbody[] live = LiveBodies();
            int n = bodies.Length;
            if (islandOf == null || islandOf.Length != n)
            {
                islandOf = new int[n];
            }
            BodyIndex.Clear();
            for (int i = 0; i < n; i++)
            {
                islandOf[i] = -1;
                if (bodies[i] != null)
                {
                    BodyIndex[bodies[i]] = i;
                }
            }
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
            }
            for (int i = 0; i < live.Length; i++)
            {
                int index;
                if (live[i] != null && live[i].detectCollisions && BodyIndex.TryGetValue(live[i], out index))
                {
                    parent[index] = index;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (parent[i] < 0)
                {
                    continue;
                }
                CharacterJoint[] joints = bodies[i].GetComponents<CharacterJoint>();
                for (int j = 0; j < joints.Length; j++)
                {
                    Rigidbody connected = joints[j] != null ? joints[j].connectedBody : null;
                    int other;
                    if (connected == null || !BodyIndex.TryGetValue(connected, out other) || parent[other] < 0)
                    {
                        continue;
                    }
                    int rootA = Root(parent, i);
                    int rootB = Root(parent, other);
                    if (rootA != rootB)
                    {
                        parent[rootA] = rootB;
                    }
                }
            }
            BodyIndex.Clear();
            if (islandMass == null || islandMass.Length != n)
            {
                islandMass = new float[n];
            }
            for (int i = 0; i < n; i++)
            {
                islandMass[i] = 0f;
            }
            islandCount = 0;
            mainIsland = -1;
            for (int i = 0; i < n; i++)
            {
                if (parent[i] < 0)
                {
                    continue;
                }
                int root = Root(parent, i);
                islandOf[i] = root;
                // An island is counted when its root first receives mass. Each body adds at least
                // 0.01, so a root is never counted twice.
                if (islandMass[root] <= 0f)
                {
                    islandCount++;
                }
                islandMass[root] += Mathf.Max(0.01f, bodies[i].mass);
            }
            // On equal masses the lower root index wins, because only a strictly heavier island
            // replaces it.
            float heaviest = 0f;
            for (int i = 0; i < n; i++)
            {
                if (islandMass[i] > heaviest)
                {
                    heaviest = islandMass[i];
                    mainIsland = i;
                }
            }
        }

        /// <summary>
        /// Path halving: each step points a node at its grandparent, which keeps later lookups
        /// short.
        /// </summary>
        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        /// <summary>
        /// Only while moving and split into pieces does this return the heaviest piece's centre.
        /// IslandCenter fails for a single island, so a whole carcass always uses the ragdoll's
        /// average body position.
        /// </summary>
        internal Vector3 LiveCenter()
        {
            if (!Moving || mainIsland < 0)
            {
                return AverageBodyPosition();
            }
            Vector3 center;
            if (!IslandCenter(mainIsland, out center))
            {
                return AverageBodyPosition();
            }
            return center;
        }

        /// <summary>
        /// Averages the physics positions of the island's bodies. Returns false when islands are
        /// unknown, there is only one island, or the island is empty.
        /// </summary>
        private bool IslandCenter(int island, out Vector3 center)
        {
            center = Vector3.zero;
            if (islandOf == null || islandCount <= 1 || island < 0 || islandOf.Length != bodies.Length)
            {
                return false;
            }
            int count = 0;
            for (int i = 0; i < bodies.Length; i++)
            {
                if (islandOf[i] == island && bodies[i] != null)
                {
                    center += bodies[i].position;
                    count++;
                }
            }
            if (count == 0)
            {
                return false;
            }
            center /= count;
            return true;
        }

        /// <summary>
        /// Centre of the piece holding the gripped body during a move; otherwise LiveCenter.
        /// </summary>
        private Vector3 MovePosition()
        {
            Vector3 center;
            if (Moving && heldBody >= 0 && islandOf != null && heldBody < islandOf.Length && IslandCenter(islandOf[heldBody], out center))
            {
                return center;
            }
            return LiveCenter();
        }

        /// <summary>
        /// While moving, the owner's centre is refreshed and the LOD is refitted on the next moving
        /// frame; at rest the LOD is fitted straight away.
        /// </summary>
        private void RefreshPieces()
        {
            BuildIslands();
            if (Moving)
            {
                if (IsOwner && !puppet)
                {
                    Center = LiveCenter();
                }
                nextLod = 0f;
                return;
            }
            FitLod(false);
        }

        /// <summary>
        /// Returns the mass of the body's island, at least 1, and sets share to its fraction of all
        /// island mass. With islands of 30 and 10 and the body in the lighter one, it returns 10
        /// with share 0.25. Without island data it returns the live colliding mass with share 1.
        /// </summary>
        internal float IslandMass(Rigidbody body, out float share)
        {
            share = 1f;
            float total = 0f;
            int index = Array.IndexOf(bodies, body);
            if (islandOf == null || islandMass == null || index < 0 || islandOf[index] < 0)
            {
                Rigidbody[] live = LiveBodies();
                for (int i = 0; i < live.Length; i++)
                {
                    if (live[i] != null && live[i].detectCollisions)
                    {
                        total += live[i].mass;
                    }
                }
                return Mathf.Max(total, 1f);
            }
            for (int i = 0; i < islandMass.Length; i++)
            {
                total += islandMass[i];
            }
            float mass = islandMass[islandOf[index]];
            if (total > 0f)
            {
                share = Mathf.Clamp01(mass / total);
            }
            return Mathf.Max(mass, 1f);
        }
    }
}
