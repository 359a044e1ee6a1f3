/*
 * Builds, resizes and serializes response packets, and reads them back from a byte buffer. A
 * packet holds a response type, the major and minor type of the command it answers, one reserved
 * byte and a variable data block. Every data setter resizes through SetDataLength, which keeps the
 * length field consistent. toByteArray writes that length as a 4-byte prefix followed by header
 * and data, and Parse reads the same layout back after checking the prefix against the buffer.
 */
using System;

namespace Remote{
    public class ResponsePacket {

        /// <summary>
        /// Size of the reserved header field; the literal 4 in the length computations counts the
        /// three type bytes plus this one byte.
        /// </summary>
        private const int RESERVED_LENGTH = 1;

        /// <summary>
        /// Packet length excluding the 4-byte length prefix: 4 header bytes plus the current data
        /// length, kept in step by SetDataLength.
        /// </summary>
        private uint length;


        private MajorMessageType resType;

        public MajorMessageType ResponseType {
            get {
                return this.resType;
            }
        }
        private MajorMessageType comMajor;

        public MajorMessageType CommandMajorType {
            get {
                return this.comMajor;
            }
        }
        private MinorMessageType comMinor;

        public MinorMessageType CommandMinorType {
            get {
                return this.comMinor;
            }
        }
        private byte[] reserved;

        public byte[] Reserved {
            get {
                return this.reserved;
            }
        }
        private byte[] data;

        public byte[] Data {
            get {
                return this.data;
            }
        }
        public uint Length{
            get{
                return length;
            }
        }

        public uint DataLength {
            get {
                return (uint)data.LongLength;
            }
            set {
                SetDataLength(value);
            }
        }

        public ResponsePacket(MajorMessageType resType, MajorMessageType comMajor, MinorMessageType comMinor )
            :this(resType, comMajor, comMinor, 0 ){

            
        }

        public ResponsePacket( MajorMessageType resType, MajorMessageType comMajor, MinorMessageType comMinor, uint dataLength){
            this.resType = resType;
            this.comMajor = comMajor;
            this.comMinor = comMinor;
            this.reserved = new byte[RESERVED_LENGTH];
            this.data = new byte[dataLength];

            length = (4 + dataLength);
            
        }

        /// <summary>
        /// Keeps the leading bytes, truncating when shrinking and zero-filling when growing, and
        /// moves length by the size difference. For example, 3 data bytes (length 7) grown to 5
        /// gives length 4 and then 9. An unchanged size does nothing.
        /// </summary>
        private void SetDataLength(uint len){
            if (len != data.Length){
                length = (uint) (length - data.LongLength);

                uint newlen = (uint)Math.Min(len, data.LongLength);
                byte[] temp = new byte[len];
                Array.Copy(data, 0, temp, 0, newlen);
                data = temp;
                length += len;

            }
        }

        public void SetDataValue(uint offset, byte val){
            // Writing past the end grows the block to offset + 1 bytes rather than throwing.
            if (offset >= data.Length){
                SetDataLength(offset + 1);
            }
            data[offset] = val;
        }

        public void SetDataValues(byte[] src, uint srcOffset, uint srcLen, uint dataOffset) {
            // Grows the block so the copy fits; when the range ends exactly at the current end,
            // SetDataLength leaves the size unchanged.
            if (dataOffset + srcLen >= data.Length) {
                SetDataLength(dataOffset + srcLen);
            }
            Array.Copy(src, srcOffset, data, dataOffset, srcLen);
        }

        public void SetDataValues(byte[] d){
            // Resizes first so the data block ends up the same size as d.
            SetDataLength((uint)d.LongLength);
            Array.Copy(d, 0, data, 0, d.Length);
        }

        public void SetReservedValue(uint offset, byte val) {
            if (offset >= RESERVED_LENGTH) {
                throw new System.IndexOutOfRangeException("offset '" + offset + "' is out of reserved bounds '" + RESERVED_LENGTH + "'");
            }
            reserved[offset] = val;
        }

        public void SetReservedValues(byte[] src, uint srcOffset){
            // Always copies exactly RESERVED_LENGTH bytes starting at srcOffset.
            Array.Copy(src, srcOffset, reserved, 0, RESERVED_LENGTH);
        }

        public byte[] toByteArray() {
            // The buffer holds the 4-byte prefix plus length bytes; the prefix does not count
            // itself.
            byte[] buff = new byte[length + 4];
            int i = 0;
            net.storeint32B(buff, i, length);
            i += 4;
            buff[i++] = (byte)this.resType;
            buff[i++] = (byte)this.comMajor;
            buff[i++] = (byte)this.comMinor;
            Array.Copy(this.reserved, 0, buff, i, RESERVED_LENGTH);
            i += RESERVED_LENGTH;
            Array.Copy(data, 0, buff, i, data.Length);
            return buff;
        }


        public static ResponsePacket Parse(byte []b, uint off){
            

            uint plen = net.makeint32B(b, (int)off);
            // Widening to ulong keeps off + plen + 4 from wrapping around in uint arithmetic
            // before the comparison.
            if ((ulong)off + plen + 4 > (ulong)b.LongLength) {
                throw new ArgumentException("packet length '" + plen + "' exceeds buffer length '" + b.LongLength + "'");
            }
            plen += off + 4;    // the packet's end in b
            off += 4;
            MajorMessageType resType = net.GetMajorType(b[off++]);
            MajorMessageType cmdMajor = net.GetMajorType(b[off++]);
            MinorMessageType cmdMinor = net.GetMinorType(b[off++]);

            ResponsePacket p = new ResponsePacket(resType, cmdMajor, cmdMinor);

            // The reserved byte is read at off before off is advanced past it.
            p.SetReservedValues(b,off);
            off++;
            // A declared length under 4 would put the packet end before the data start, so plen -
            // off would underflow.
            if (plen < off) {
                throw new ArgumentException("packet length '" + plen + "' is shorter than packet header");
            }
            // The bytes up to the packet end become the data, grown from the empty block the
            // constructor made.
            p.SetDataValues(b, off, plen - off,0);
            return p;
        }
    }
}
