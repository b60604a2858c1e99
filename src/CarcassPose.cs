/*
 * Lazily sized scratch arrays for decoded poses and for the puppet target, reallocated only when
 * their length differs from the body count.
 */
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        private Vector3[] poseBufferPositions;
        private Quaternion[] poseBufferRotations;

        private Vector3[] PoseBufferPositions()
        {
            if (poseBufferPositions == null || poseBufferPositions.Length != bodies.Length)
            {
                poseBufferPositions = new Vector3[bodies.Length];
            }
            return poseBufferPositions;
        }

        private Quaternion[] PoseBufferRotations()
        {
            if (poseBufferRotations == null || poseBufferRotations.Length != bodies.Length)
            {
                poseBufferRotations = new Quaternion[bodies.Length];
            }
            return poseBufferRotations;
        }

        /// <summary>
        /// Allocates both puppet arrays together and keeps their contents when the length already
        /// matches.
        /// </summary>
        private void EnsurePuppetBuffers()
        {
            if (puppetPositions != null && puppetPositions.Length == bodies.Length)
            {
                return;
            }
            puppetPositions = new Vector3[bodies.Length];
            puppetRotations = new Quaternion[bodies.Length];
        }
    }
}
