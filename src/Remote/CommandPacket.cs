using System;

namespace Remote
{
    /**
     * A generic command packet.  Don't use for Services or RPC requests
     */
    public class CommandPacket
    {
        /// <summary>
        /// The length field counts major, minor and these reserved bytes, so they add 4 to the data
        /// length.
        /// </summary>
        private const int RESERVED_LENGTH = 2;
        private uint length;
        private MajorMessageType major;
        private MinorMessageType minor;
        private byte[] reserved, data;

        public uint Length { get { return length; } }

        public MajorMessageType MajorType { get { return major; } }

        public MinorMessageType MinorType { get { return minor; } }

        public byte[] Reserved { get { return reserved; } }

        public byte[] Data { get { return data; } }

        public uint DataLength { get { return (uint)data.LongLength; } set { SetDataLength(value); } }

        /**
         * Create a new command packet.
         * @param major the major message type
         * @param minor the minor message type
         */
        public CommandPacket(MajorMessageType major, MinorMessageType minor) :
            this(major, minor, 0)
        {
        }

        /**
         * Create a new command packet.
         * @param major the major message type
         * @param minor the minor message type
         * @param dataLength the length of the data portion
         */
        public CommandPacket(MajorMessageType major, MinorMessageType minor, uint dataLength)
        {
            this.major = major;
            this.minor = minor;
            reserved = new byte[RESERVED_LENGTH];
            data = new byte[dataLength];
            // Length excludes its own 4-byte prefix but includes the 4 header bytes, e.g. 6 data
            // bytes give 10.
            length = 4 + dataLength;
        }

        /**
         * Change the size of the data portion.  Old data that remains
         * after the size will be preserved.
         *
         * @param len length of the new data portion
         */
        private void SetDataLength(uint len)
        {
            // Length tracks the data size, so the old size is removed and the new one added.
            // Leading bytes up to the smaller size are kept and any new bytes are zero.
            if (len != data.Length)
            {
                length -= (uint)data.LongLength;
                uint datalen = (uint)Math.Min(len, data.LongLength);
                byte[] newdata = new byte[len];
                Array.Copy(data, 0, newdata, 0, datalen);
                data = newdata;
                length += len;
            }
        }

        /**
         * Set the data value.  Will increase data length automatically.
         *
         * @param offset data offset to set
         * @param val the value
         */
        public void SetDataValue(uint offset, byte val)
        {
            if (offset >= data.Length)
            {
                // Bytes between the old end and offset become zero.
                SetDataLength(offset + 1);
            }
            data[offset] = val;
        }

        /**
         * Set a range of data values.  Will increase data length
         * automatically.
         *
         * @param src source data
         * @param srcOffset start offset to read from src
         * @param srcLen len to copy from src
         * @param dataOffset destination data offset to set
         */
        public void SetDataValues(byte[] src, uint srcOffset, uint srcLen,
                uint dataOffset)
        {
            // This branch only grows the data and never shrinks it. When the sizes are equal,
            // SetDataLength does nothing.
            if (dataOffset + srcLen >= data.Length)
            {
                SetDataLength(dataOffset + srcLen);
            }
            Array.Copy(src, srcOffset, data, dataOffset, srcLen);
        }

        public void SetDataValues(byte[] d)
        {
            // Unlike the ranged overload, this also shrinks the data to exactly d's size.
            SetDataLength((uint)d.LongLength);
            Array.Copy(d, 0, data, 0, d.Length);
        }

        /**
         * Set the reserved value
         *
         * @param offset reserved offset to set
         * @param val the value
         */
        public void SetReservedValue(uint offset, byte val)
        {
            if (offset >= RESERVED_LENGTH)
            {
                throw new IndexOutOfRangeException("offset '" + offset +
                        "' is out of reserved bounds '" + RESERVED_LENGTH + "'");
            }
            reserved[offset] = val;
        }

        /**
         * Set the reserved values
         *
         * @param src source data
         * @param srcOffset start offset to read from src
         */
        public void SetReservedValues(byte[] src, uint srcOffset)
        {
            // Always copies exactly RESERVED_LENGTH bytes, so src must hold that many from
            // srcOffset.
            Array.Copy(src, srcOffset, reserved, 0, RESERVED_LENGTH);
        }

        /**
         * Convert this packet to a byte array.
         * @return a byte array of this packet
         */
        public byte[] ToByteArray()
        {
            // The extra 4 bytes hold the length prefix, which is written first.
            byte[] buf = new byte[length + 4];
            int off = 0;
            net.storeint32B(buf, off, length);
            off += 4;
            buf[off++] = (byte)major;
            buf[off++] = (byte)minor;
            Array.Copy(reserved, 0, buf, off, RESERVED_LENGTH);
            off += RESERVED_LENGTH;
            // After the 8 header bytes, data fills the rest exactly, because length equals 4 plus
            // the data size.
            Array.Copy(data, 0, buf, off, data.Length);
            return buf;
        }

        /**
         * convert this packet to a human-readable string
         *
         * @return the string representation
         */
        public override String ToString()
        {
            String s;

            // Bytes appear as decimal values in angle brackets, e.g. "[6,…,…,<0><0>,<1><2>]".
            s = "[" + length + "," + major + "," + minor + ",";
            foreach (byte b in reserved)
            {
                s += "<" + b + ">";
            }
            s += ",";
            foreach (byte b in data)
            {
                s += "<" + b + ">";
            }
            s += "]";
            return s;
        }

        /**
         * Parse a command packet from the given data
         *
         * @param b the buffer to parse
         * @param off the offset to start parsing
         * @return a new command packet
         */
        public static CommandPacket Parse(byte[] b, uint off)
        {
            // Checked as long so off + 8 cannot wrap around. 8 bytes cover the length prefix,
            // major, minor and reserved.
            if ((long)off + 8 > b.LongLength)
            {
                throw new ArgumentOutOfRangeException("off",
                        "packet header at offset '" + off + "' exceeds buffer length '" + b.LongLength + "'");
            }
            long bodyLen = net.makeint32B(b, (int)off);
            // The body must hold at least the 4 header bytes and fit after the prefix.
            if (bodyLen < 4 || bodyLen > b.LongLength - off - 4)
            {
                throw new ArgumentOutOfRangeException("b",
                        "packet length '" + bodyLen + "' is out of buffer bounds '" + b.LongLength + "'");
            }
            uint len = (uint)bodyLen + 4;
            off += 4;
            MajorMessageType major = net.GetMajorType(b[off++]);
            MinorMessageType minor = net.GetMinorType(b[off++]);
            CommandPacket packet = new CommandPacket(major, minor);
            packet.SetReservedValues(b, off);
            off += 2;
            // For example, a body length of 10 gives len 14, which leaves 6 data bytes.
            packet.SetDataValues(b, off, len - 8, 0);
            return packet;
        }
    }
}
