/*
 * Builds CommandPacket instances whose major type is always CommandToHandheld, so callers give
 * only the minor type and, optionally, the data bytes.
 */
namespace Remote
{
    /**
     * A command port packet.
     */
    public class CommandToHandheldPacket : CommandPacket
    {

        public CommandToHandheldPacket(MinorMessageType minor) :
            base(MajorMessageType.CommandToHandheld, minor)
        {
        }
        public CommandToHandheldPacket(MinorMessageType minor, byte[] data) :
            base(MajorMessageType.CommandToHandheld, minor, (uint)data.LongLength)
        {
            // The base constructor already sized the data portion to data.Length, so this only
            // copies the bytes in.
            SetDataValues(data);
        }
    }
}
