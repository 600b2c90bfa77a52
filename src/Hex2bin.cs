/*
 * Reads an Intel HEX text file and turns its data records into a flat byte list. The constructor
 * loads every line. VerifyFile checks the whole file: the fixed first line, record lengths,
 * addresses that run on from zero, data-only records, checksums and an end record. GetBinData runs
 * that check before it copies the data bytes in file order. Every failure comes back as false with
 * text in the Message ref parameter, and exceptions are caught and reported the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FlashBurner
{
    public class Hex2bin
    {
        /// <summary>
        /// Stays null when the constructor's file does not exist; VerifyFile then throws on index
        /// 0, catches the exception and returns false with its text, as it also does for an empty
        /// file.
        /// </summary>
        private String[] HexContent;

        public Hex2bin(string FileName)
        {
            if (File.Exists(FileName))
            {
                HexContent = File.ReadAllLines(FileName);
            }
        }

        /// <summary>
        /// Appends to BinaryData without clearing it, so any items already in the list stay in
        /// front of the new data.
        /// </summary>
        public bool GetBinData(ref List<byte> BinaryData, ref String Message)
        {
            try
            {
                UInt16 DataSize = 0;

                if (VerifyFile(ref Message, ref DataSize))
                {
                    for (int i = 1; i < HexContent.Length; i++)
                    {
                        if (HexContent[i].StartsWith(":00000001FF")) //End Line Symbol
                        {
                            break;
                        }
                        else if (HexContent[i].StartsWith(":"))
                        {
                            byte Length = Convert.ToByte(HexContent[i].Substring(1, 2), 16);

                            for (int j = 0; j < Length; j++)
                            {
                                // Data starts at character 9, after the colon, two length digits,
                                // four address digits and two type digits, so byte j sits at 9 +
                                // 2j.
                                BinaryData.Add(Convert.ToByte(HexContent[i].Substring(9 + j * 2, 2), 16));
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }


            }
            catch (Exception e)
            {
                Message = e.Message;
                return false;
            }
        }

        private byte GetChecksum(byte[] Data)
        {
            Byte sum = 0x00;
            foreach (byte b in Data)
            {
                sum = (byte)(sum + b);
            }
            return sum;
        }

        /// <summary>
        /// Two's complement of the sum: for the record :0100000055AA, 01+00+00+00+55 = 0x56, and 0
        /// - 0x56 wraps to 0xAA, its checksum byte. A sum of 0 gives 0.
        /// </summary>
        private byte Complement(byte DataIn)
        {
            return (byte)(0 - DataIn);
        }

        public bool VerifyFile(ref String Message, ref UInt16 DataSize)
        {

            try
            {

                if ((!HexContent[0].StartsWith(":020000040800F2")) && (!HexContent[0].StartsWith(":020000040000FA")))
                {
                    //very unlikely to be a .hex file
                    Message = "The selected .hex file is not valid.";
                    return false;
                }

                DataSize = 0;

                int i = 0;
                for (i = 1; i < HexContent.Length; i++) //first line is fixed. we don't need to check this.
                {
                    if (HexContent[i].StartsWith(":00000001FF")) //End Line Symbol
                    {
                        break;
                    }
                    else if (HexContent[i].StartsWith(":"))
                    {
                        // A line needs at least 13 characters, which is one data byte; a record
                        // with zero data bytes (11 characters) is rejected as too short.
                        if (HexContent[i].Length >= 13)
                        {
                            List<byte> Temp = new List<byte>();

                            byte Length = Convert.ToByte(HexContent[i].Substring(1, 2), 16); //Data Length           
                            Temp.Add(Length);

                            // Total length must be 11 + 2 × Length; trailing spaces or extra
                            // characters fail here.
                            if (HexContent[i].Length != ((Length * 2) + 11))
                            {
                                Message = "Invalid File. Line length mismatch @ line " + (i + 1) + ".";
                                return false;
                            }

                            UInt16 Saddr = Convert.ToUInt16(HexContent[i].Substring(3, 4), 16); //Sequential Address 
                            
                            // Records must run back to back from address 0: after a 16-byte record
                            // at 0x0000, the next one must start at 0x0010. DataSize is 16-bit, so
                            // a sum past 0xFFFF wraps to a low value.
                            if (Saddr != DataSize)
                            {
                                Message = "Invalid File. Memory addresses are not continuous. (Line " + (i + 1) + ").";
                                return false;
                            }
                            DataSize = (UInt16)(DataSize + Length);

                            Temp.Add((byte)(Saddr >> 8));
                            Temp.Add((byte)(Saddr & 0xFF));

                            byte RecordType = Convert.ToByte(HexContent[i].Substring(7, 2), 16);

                            // Only data records are accepted between the first line and the end
                            // record.
                            if (RecordType != 0x00)
                            {
                                Message = "Invalid File. Unsupported record type. (Line " + (i + 1) + ").";
                                return false;
                            }

                            Temp.Add(RecordType);

                            byte[] RowData = new byte[Length];
                            for (int j = 0; j < Length; j++)
                            {
                                RowData[j] = Convert.ToByte(HexContent[i].Substring(9 + j * 2, 2), 16);
                            }
                            Temp.AddRange(RowData);

                            byte Chksum = Convert.ToByte(HexContent[i].Substring(9 + Length * 2, 2), 16);

                            // The checksum covers length, both address bytes, record type and
                            // data, in that order.
                            if (Complement(GetChecksum(Temp.ToArray())) != Chksum)
                            {
                                Message = "Invalid File. Checksum @ line " + (i + 1) + " does not match.";
                                return false;
                            }
                        }
                        else
                        {
                            Message = "Invalid File. Line " + (i + 1) + " is too short.";
                            return false;
                        }
                    }
                    else
                    {
                        // Any line before the end record that does not start with ':', a blank
                        // line included, fails verification.
                        Message = "Invalid File. File Content at line " + (i + 1) + " is not valid.";
                        return false;
                    }
                }

                // The loop runs past the last line only when no end-of-file record was found.
                if (i == HexContent.Length)
                {
                    Message = "Invalid File. End of file was reached without a proper identifier.";
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Message = e.Message;
                return false;
            }
        }
    }
}
