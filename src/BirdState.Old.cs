/*
 * Lists the phases a bird moves through, from Waiting to Gone, with fixed integer values 0 through
 * 8.
 */
using UnityEngine;

namespace TheDeadRemain
{
        internal enum BirdState
        {
                Waiting = 0,
                Arriving = 1,
                Circling = 2,
                Descending = 3,
                Feeding = 4,
                Ascending = 5,
                Scatter = 6,
                Leaving = 7,
                Gone = 8
        }
}
