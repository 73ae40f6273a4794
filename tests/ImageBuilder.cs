using System;

namespace Pritatro.FleetManagement.Utils.Tests
{
    /// <summary>
    /// Builds a 584-byte battery image: the ID bytes, page 0 with its zero checksum, the block count
    /// at 73 and the vector table from 74, the 19 blocks in descending slot order from DS2433 offset
    /// 104 (the order that CorrectVectorTable rebuilds the table from), and the DS2438 page at 520.
    /// The values are written through a scratch T47, and Build() gives every block but the status
    /// block its checksum. The defaults make a good NFPA battery made 400 days ago.
    /// </summary>
    class ImageBuilder
    {
        public static readonly byte[] Sizes = { 6, 3, 8, 12, 3, 4, 10, 11, 12, 22, 22, 15, 13, 7, 23, 10, 4, 4, 11 };
        public static readonly DateTime Made = DateTime.Today.AddDays(-400);
        public readonly T47 Scratch = new T47(new byte[584]);
        public BytesBuilder Bytes { get => this.Scratch.BatteryBytes; }

        public ImageBuilder()
        {
            byte[] id = { 0x23, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x99 };
            for (int i = 0; i < 8; i++) this.Bytes.SetByte(i, id[i]);
            // The light decode sets the cipher key that SetEncryptedValue uses.
            this.Scratch.AnalyseSNand2438();

            // Page 0: charger limits -7 and 46 degrees, 2000 mAh rated, and a byte that zeroes the sum.
            this.Bytes.SetByte(8 + 6, 214);
            this.Bytes.SetByte(8 + 7, 81);
            this.Bytes.SetByte(8 + 8, 80);
            this.Bytes.SetByte(8 + 26, (byte)(512 - 214 - 81 - 80));

            this.Bytes.SetByte(73, 19);
            int address = 104;
            for (int slot = 18; slot >= 0; slot--)
            {
                this.Bytes.SetByte(74 + 2 * slot, (byte)(address >> 8));
                this.Bytes.SetByte(75 + 2 * slot, (byte)address);
                this.Bytes.SetByte(8 + address, Sizes[slot]);
                address += Sizes[slot];
            }

            int made = (Made - new DateTime(1970, 1, 1)).Days;
            this.Word(70, 1, made);
            this.Word(70, 3, 10);
            this.Word(70, 5, 12);
            this.Byte(72, 1, (int)T47Constant.ChemistryEnum.NiMH);
            this.Byte(72, 4, 150);
            this.Byte(74, 1, (int)T47Constant.LEDPattern.Backup);
            this.Byte(74, 2, (int)T47Constant.TSBitmask.VoltCrnt | (int)T47Constant.TSBitmask.OverTemp);
            this.Byte(76, 1, 0x21);
            this.Byte(76, 2, 0x1A);
            this.Word(78, 1, 50);
            this.Word(78, 3, 1);
            this.Word(78, 5, 390);
            this.Word(80, 1, 3);
            this.Word(80, 3, 380);
            this.Scratch.SetEncryptedValue(this.Block(80) + 5, 90, 8);
            this.Scratch.SetEncryptedValue(this.Block(80) + 6, 95, 8);
            this.Word(80, 7, 100);
            this.Scratch.SetEncryptedValue(this.Block(80) + 9, 20, 8);
            for (int i = 0; i < 10; i++)
            {
                this.Byte(82, 1 + i, 4);
                this.Bytes.SetByte(this.Block(84) + 2 + 2 * i, (byte)(i < 2 ? 30 : 0));
                this.Bytes.SetByte(this.Block(86) + 2 + 2 * i, (byte)(i == 5 ? 10 : 0));
            }
            this.Byte(88, 12, 200);
            this.Byte(90, 2, 128);
            this.Byte(90, 4, 128);
            this.Byte(90, 8, 6);
            this.Byte(92, 1, 2);
            this.Kit("NNTN7033");
            this.Byte(98, 1, 50);
            this.Byte(98, 2, 3);

            // DS2438 page: 25.5 degrees, 7.5 V, 400 days of ETM, ICA 100 with a 0.02 ohm sense
            // resistor, last known day 395, the encrypted manufacture date at 578 as the chip keeps
            // it, and CCA 128, DCA 50 as raw counts.
            this.Bytes.SetByte(521, 0x80);
            this.Bytes.SetByte(522, 25);
            this.Bytes.SetInt16(523, 750);
            this.Bytes.SetInt32(528, 400 * 86400);
            this.Bytes.SetByte(532, 100);
            this.Bytes.SetInt16(570, 395);
            this.Bytes.SetByte(578, this.Bytes.GetByte(this.Block(70) + 2));
            this.Bytes.SetByte(579, this.Bytes.GetByte(this.Block(70) + 1));
            this.Bytes.SetInt16(576, 2000);
            this.Bytes.SetInt16(580, 128);
            this.Bytes.SetInt16(582, 50);
        }

        /// <summary>The absolute address of the block that the vector names.</summary>
        public int Block(int vector)
        {
            return this.Scratch.getBlockAddress(vector);
        }

        public void Byte(int vector, int offset, int value)
        {
            this.Bytes.SetByte(this.Block(vector) + offset, (byte)value);
        }

        public void Word(int vector, int offset, int value)
        {
            this.Scratch.SetEncryptedValue(this.Block(vector) + offset, (ushort)value, 16);
        }

        /// <summary>Writes the kit text into block 96, whose size must be the text length plus 2.</summary>
        public void Kit(string kit)
        {
            for (int i = 0; i < kit.Length; i++) this.Byte(96, 1 + i, kit[i]);
        }

        /// <summary>Drops a block from the vector table.</summary>
        public void Remove(int vector)
        {
            this.Bytes.SetByte(8 + vector, 0xFF);
            this.Bytes.SetByte(9 + vector, 0xFF);
        }

        /// <summary>A default image with one change.</summary>
        public static byte[] With(Action<ImageBuilder> change)
        {
            ImageBuilder builder = new ImageBuilder();
            change(builder);
            return builder.Build();
        }

        public byte[] Build()
        {
            for (int vector = 66; vector <= 102; vector += 2)
            {
                if (vector != 74 && this.Block(vector) != ushort.MaxValue) this.Scratch.UpdateChecksum(this.Block(vector));
            }
            return this.Bytes.GetBytes();
        }
    }
}
