/*
 * Plain struct carrying an event's type, enabled flag, count and X/Y/Z position.
 */
namespace AddEvents
{
    internal struct AddEventsEventRequestPacket
    {
        public int EventType;
        public byte Enabled;
        public int Count;
        public float PosX;
        public float PosY;
        public float PosZ;
    }
}
