using System;

namespace TheDeadRemain
{
    /// <summary>
    /// Opaque reference to a death carcass. The identity (ZDOID) is all this
    /// holds, so it never keeps a Carcass instance alive – the live object
    /// vanishes whenever a carcass is culled, and a stale reference can only
    /// ever behave like "no carcass". The constructor is internal: mods never
    /// build one, only TheDeadRemain does.
    /// </summary>
    public sealed class CarcassHandle : IEquatable<CarcassHandle>
    {
        /// <summary>
        /// Only code inside this assembly can mint a handle, so every handle carries an id handed
        /// out by the carcass code itself.
        /// </summary>
        internal CarcassHandle(ZDOID id)
        {
            Id = id;
        }

        /// <summary>
        /// The carcass' unique ZDO network id, for mods that want to wire rituals,
        /// shrines or beacons directly onto the persistent object id. A
        /// CarcassCreated handler is a good moment to grab it.
        /// </summary>
        public ZDOID Id { get; private set; }

        public bool Equals(CarcassHandle other) { return other != null && Id == other.Id; }
        public override bool Equals(object obj) { return Equals(obj as CarcassHandle); }
        /// <summary>
        /// The hash comes from Id alone, matching Equals, so handles for the same carcass collapse
        /// to one entry in a HashSet or Dictionary.
        /// </summary>
        public override int GetHashCode() { return Id.GetHashCode(); }
        /// <summary>
        /// Two nulls compare equal by reference. One null and one non-null are never equal, and the
        /// ids are compared only when both sides exist.
        /// </summary>
        public static bool operator ==(CarcassHandle a, CarcassHandle b) { return ReferenceEquals(a, b) || (!(a is null) && !(b is null) && a.Id == b.Id); }
        public static bool operator !=(CarcassHandle a, CarcassHandle b) { return !(a == b); }
        public override string ToString() { return "Carcass " + Id; }
    }
}
