/*
 * Reduces an event's Count, Enabled, FogTransitionDuration and Position to a value key with
 * field-wise equality and a matching hash, so events with the same settings compare equal.
 * FogTransitionDuration is stored in the radius field.
 */
namespace AddEvents
{
    using System;
    using GameData;

    internal readonly struct AddEventsType2005Signature : IEquatable<AddEventsType2005Signature>
    {
        private readonly int _count;
        private readonly bool _enabled;
        private readonly int _radius1000;
        private readonly int _x1000;
        private readonly int _y1000;
        private readonly int _z1000;

        internal AddEventsType2005Signature(int count, bool enabled, float radius, UnityEngine.Vector3 position)
        {
            _count = count;
            _enabled = enabled;
            _radius1000 = Quantize(radius);
            _x1000 = Quantize(position.x);
            _y1000 = Quantize(position.y);
            _z1000 = Quantize(position.z);
        }

        internal static AddEventsType2005Signature FromEvent(WardenObjectiveEventData e) =>
            new(e.Count, e.Enabled, e.FogTransitionDuration, e.Position);

        public bool Equals(AddEventsType2005Signature other) =>
            _count == other._count
                && _enabled == other._enabled
                && _radius1000 == other._radius1000
                && _x1000 == other._x1000
                && _y1000 == other._y1000
                && _z1000 == other._z1000;

        public override bool Equals(object obj) => obj is AddEventsType2005Signature other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_count, _enabled, _radius1000, _x1000, _y1000, _z1000);

        /// <summary>
        /// Scales by 1000 and rounds, so floats that differ by less than about half a thousandth
        /// compare equal; for example, 1.2344 becomes 1234 and 1.2346 becomes 1235. NaN and
        /// infinities become 0, the same as a real 0.
        /// </summary>
        private static int Quantize(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 0;
            return (int)Math.Round(value * 1000f);
        }
    }
}
