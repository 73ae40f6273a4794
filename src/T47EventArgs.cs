using System;

namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// A request to write Size bytes of the image, from SourceStartOffset, back to Address of the
    /// Region chip. Two requests for the same bytes are equal.
    /// </summary>
    public class T47EventArgs : EventArgs
    {
        BATTERY_MEMORY_DEVICE m_Region;
        public BATTERY_MEMORY_DEVICE Region { get => m_Region; set => m_Region = value; }

        int m_Address;
        public int Address { get => m_Address; set => m_Address = value; }

        int m_SourceStartOffset;
        public int SourceStartOffset { get => m_SourceStartOffset; set => m_SourceStartOffset = value; }

        int m_Size;
        public int Size { get => m_Size; set => m_Size = value; }

        public override bool Equals(object obj)
        {
            T47EventArgs other = obj as T47EventArgs;
            return other != null && this.Region == other.Region && this.Address == other.Address
                && this.SourceStartOffset == other.SourceStartOffset && this.Size == other.Size;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Region, this.Address, this.SourceStartOffset, this.Size);
        }
    }
}
