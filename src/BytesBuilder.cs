/*
 * Wraps a List<byte> that grows only through Add. Every other setter writes to existing positions,
 * so a write past Length throws rather than extending the buffer. Multi-byte reads copy their
 * range out with GetBytes and decode it with BinaryPrimitives, while writes split values into
 * bytes, low byte first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// A growable byte buffer with indexed reads and writes. Multi-byte values are little-endian
    /// unless a read is told otherwise, and a read outside the buffer throws.
    /// </summary>
    public class BytesBuilder
    {
        List<byte> m_Bytes = new List<byte>();

        public int Length { get => m_Bytes.Count; }

        public void Add(byte[] bytes, int start, int count)
        {
            // Appends count bytes starting at start, in order; a range outside the array throws
            // before anything is added.
            this.m_Bytes.AddRange(new ArraySegment<byte>(bytes, start, count));
        }

        /// <summary>
        /// An independent copy: edits to one do not show in the other.
        /// </summary>
        public BytesBuilder Clone()
        {
            BytesBuilder clone = new BytesBuilder();
            clone.m_Bytes.AddRange(this.m_Bytes);
            return clone;
        }

        public byte GetByte(int index)
        {
            return this.m_Bytes[index];
        }

        public void SetByte(int index, byte value)
        {
            this.m_Bytes[index] = value;
        }

        public byte[] GetBytes()
        {
            return this.m_Bytes.ToArray();
        }

        public byte[] GetBytes(int index, int count)
        {
            return this.m_Bytes.GetRange(index, count).ToArray();
        }

        public short GetInt16(int index)
        {
            return this.GetInt16(index, true);
        }

        public short GetInt16(int index, bool littleEndian)
        {
            // Reads the unsigned value and reinterprets its bits, so 0xFFFF becomes -1.
            return (short)this.GetUInt16(index, littleEndian);
        }

        public ushort GetUInt16(int index, bool littleEndian)
        {
            byte[] value = this.GetBytes(index, 2);
            return littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(value) : BinaryPrimitives.ReadUInt16BigEndian(value);
        }

        public int GetInt32(int index)
        {
            return this.GetInt32(index, true);
        }

        public int GetInt32(int index, bool littleEndian)
        {
            byte[] value = this.GetBytes(index, 4);
            return littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(value) : BinaryPrimitives.ReadInt32BigEndian(value);
        }

        public void SetInt16(int index, short value)
        {
            // Low byte first: SetInt16(0, 0x1234) stores 0x34 at 0 and 0x12 at 1, which matches
            // GetInt16's little-endian default; there is no big-endian write.
            this.SetByte(index, (byte)value);
            this.SetByte(index + 1, (byte)(value >> 8));
        }

        public void SetInt32(int index, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                // Byte i takes bits 8i to 8i+7, so 0x11223344 is stored as 44 33 22 11. If index +
                // 3 is past the end, the earlier bytes are already written when the call throws.
                this.SetByte(index + i, (byte)(value >> (8 * i)));
            }
        }
    }
}
