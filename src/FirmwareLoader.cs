using System;
using System.Collections.Generic;

namespace LEDController
{
    /// <summary>
    /// Splits a firmware image into the packets of the STM32 bootloader
    /// </summary>
    public class FirmwareLoader
    {
        public const int PageSize = 1024;
        public const int HeaderSize = 4;

        public byte[] Data { get; set; }

        /// <summary>
        /// One packet per 1024-byte page: [number][count][page], number and count 2 bytes big-endian.
        /// Numbers count from 1, so the last packet has number == count. The last page is padded
        /// with 0xFF. Empty data gives no packets.
        /// </summary>
        public IEnumerable<byte[]> CreatePackets_Variant1610()
        {
            int count = (Data.Length + PageSize - 1) / PageSize;

            // A list, not an iterator: the caller counts the packets and then enumerates them.
            var packets = new List<byte[]>(count);
            for (int i = 0; i < count; i++)
            {
                var packet = new byte[HeaderSize + PageSize];
                int number = i + 1;
                packet[0] = (byte)(number >> 8);
                packet[1] = (byte)number;
                packet[2] = (byte)(count >> 8);
                packet[3] = (byte)count;
                int length = Math.Min(PageSize, Data.Length - i * PageSize);
                Buffer.BlockCopy(Data, i * PageSize, packet, HeaderSize, length);
                for (int j = HeaderSize + length; j < packet.Length; j++)
                    packet[j] = 0xFF;
                packets.Add(packet);
            }
            return packets;
        }
    }
}
