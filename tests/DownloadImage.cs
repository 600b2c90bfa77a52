/*
 * Splits an image into its parts: descriptors are walked from offset 7 by each one's bLength, and
 * the properties pick them by descriptor type. The block checksum is at 547, 0x02 at 548, the
 * 4-byte firmware length at 549, and firmware from 553.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FlashBurner.Tests
{
    /// <summary>
    /// A download image the device stand-in received: key, descriptor size, the 540-byte
    /// descriptor block (walked by bLength), its checksum, 02, firmware length, firmware, checksum.
    /// </summary>
    public class DownloadImage
    {
        public const int BlockStart = 7;
        public const int BlockLength = 540;
        public readonly byte[] Bytes;
        public readonly List<byte[]> Descriptors = new List<byte[]>();

        public DownloadImage(byte[] Image)
        {
            Bytes = Image;
            // The walk stops at the first zero length byte, so the block must be zero-padded after
            // its last descriptor.
            for (int i = BlockStart; Bytes[i] != 0; i += Bytes[i])
            {
                Descriptors.Add(Bytes.Skip(i).Take(Bytes[i]).ToArray());
            }
        }

        public byte[] Block
        {
            get { return Bytes.Skip(BlockStart).Take(BlockLength).ToArray(); }
        }

        public byte[] Firmware
        {
            // The length is read as a little-endian Int32 at 549, and that many bytes are taken
            // from 553.
            get { return Bytes.Skip(BlockStart + BlockLength + 6).Take(BitConverter.ToInt32(Bytes, BlockStart + BlockLength + 2)).ToArray(); }
        }

        public List<byte[]> OfType(byte Type)
        {
            return Descriptors.Where(d => d[1] == Type).ToList();
        }

        /// <summary>0: language IDs, 1: manufacturer, 2: product, 3: serial.</summary>
        public string String(int Index)
        {
            // String descriptors are indexed in order of appearance; after the 2-byte header the
            // text is UTF-16LE.
            byte[] Descriptor = OfType(0x03)[Index];
            return Encoding.Unicode.GetString(Descriptor, 2, Descriptor.Length - 2);
        }

        public int ProductID
        {
            // idProduct is at bytes 10-11 of the device descriptor.
            get { return BitConverter.ToUInt16(OfType(0x01)[0], 10); }
        }

        public byte[] Configuration
        {
            get { return OfType(0x02)[0]; }
        }

        public byte[] Capability(byte CapabilityType)
        {
            // Type 0x10 is a device capability, with its capability type in byte 2; First throws
            // when none matches.
            return Descriptors.First(d => d[1] == 0x10 && d[2] == CapabilityType);
        }
    }
}
