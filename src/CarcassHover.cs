using System.Globalization;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// Lets the player hover loose carcasses that the game's own hover cast does not reach.
    ///
    /// A loose carcass found along the camera ray within interact distance becomes the hover object, unless
    /// something the normal interact cast stops at lies nearer.
    /// </summary>
    internal static class CarcassHover
    {
        private const float RayLength = 50f;
        private static readonly RaycastHit[] LooseHits = new RaycastHit[16];
        private static readonly RaycastHit[] NearerHits = new RaycastHit[64];

        /// <summary>
        /// The carcass last logged, so each appears in the log once rather than once a frame.
        /// ZDOID.None when nothing has been logged yet.
        /// </summary>
        private static ZDOID lastLogged = ZDOID.None;

        internal static void Find(Player player, ref GameObject hover, ref Character hoverCreature)
        {
            if (player == null || GameCamera.instance == null)
            {
                return;
            }

            int mask = CarcassRegistry.LooseHoverMask();
            if (mask == 0)
            {
                return;
            }

            // The game already hovers a carcass, so nothing is replaced.
            if (hover != null && hover.GetComponentInParent<Carcass>() != null)
            {
                return;
            }

            var camera = GameCamera.instance.transform;
            var origin = camera.position;
            var direction = camera.forward;

            int count = Physics.RaycastNonAlloc(origin, direction, LooseHits, RayLength, mask,
                QueryTriggerInteraction.Ignore);

            Carcass nearest = null;
            RaycastHit nearestHit = default(RaycastHit);
            for (int i = 0; i < count; i++)
            {
                var collider = LooseHits[i].collider;
                // Hits are not sorted by distance, so each one further than the best so far is
                // skipped.
                if (collider == null || nearest != null && LooseHits[i].distance >= nearestHit.distance)
                {
                    continue;
                }

                var loose = collider.GetComponentInParent<Carcass>();
                if (loose != null && loose.IsLoose)
                {
                    nearest = loose;
                    nearestHit = LooseHits[i];
                }
            }

            if (nearest == null)
            {
                return;
            }

            // The distance is measured from the eye, not the camera, with the carcass's hover
            // offset extending the reach.
            if (Vector3.Distance(player.m_eye.position, nearestHit.point) >=
                player.m_maxInteractDistance + nearest.GetHoverOffset())
            {
                return;
            }

            if (NearerHit(player, origin, direction, nearestHit.distance))
            {
                return;
            }

            hoverCreature = null;
            var hitCollider = nearestHit.collider;
            // Hover is the rigidbody's object when there is one, matching what the game's own
            // hover picks.
            hover = hitCollider.attachedRigidbody != null
                ? hitCollider.attachedRigidbody.gameObject
                : hitCollider.gameObject;

            // lastLogged limits the log to one line per carcass instead of one per frame.
            if (Plugin.LogEvents && nearest.Id != lastLogged)
            {
                lastLogged = nearest.Id;
                Plugin.Event("hover " + nearest.Species + " " + nearest.Id + " before it settled, " +
                    nearest.SecondsLoaded.ToString("0.00", CultureInfo.InvariantCulture) + " s after it was loaded");
            }
        }

        /// <summary>
        /// Whether anything the interact cast stops at lies closer than the carcass, ignoring the player's own
        /// colliders.
        /// </summary>
        private static bool NearerHit(Player player, Vector3 origin, Vector3 direction, float distance)
        {
            int count = Physics.RaycastNonAlloc(origin, direction, NearerHits, distance, Reflect.InteractMask(player));
            for (int i = 0; i < count; i++)
            {
                var collider = NearerHits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                var body = collider.attachedRigidbody;
                // Colliders on the player's own rigidbody do not count as blocking; any other hit,
                // including ones without a rigidbody, does.
                if (body == null || body.gameObject != player.gameObject)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
