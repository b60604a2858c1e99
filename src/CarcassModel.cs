/*
 * TintOriginal pairs a renderer with an Hsv flag, value, saturation and a colour. FeedStates gives
 * the feeding states as plain int constants 0 to 4 rather than an enum.
 */
using UnityEngine;

namespace TheDeadRemain
{
        internal struct TintOriginal
        {
                internal Renderer Renderer;
                internal bool Hsv;
                internal float Value;
                internal float Saturation;
                internal Color Color;
        }

        internal static class FeedStates
        {
                internal const int None = 0;
                internal const int Approaching = 1;
                internal const int Feeding = 2;
                internal const int Waiting = 3;
                internal const int Fighting = 4;
        }
}
