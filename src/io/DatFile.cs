/*
 * Reads and writes fixed 28-byte records of MetaStock data files, converting each 4-byte field
 * between Microsoft Binary Format and .NET floats. Callers address a record by index, with index 0
 * the header; writeRecord raises the count in that header when it writes at or past the end, and
 * recordCount reads it back.
 */
using System;
using System.IO;

namespace RenneBex.io
{
    /// <summary>
    /// Records of a MetaStock F&lt;n&gt;.DAT file with 7 fields of 4-byte MBF numbers; record 0 holds
    /// the number of records, itself included, in bytes 2-3.
    /// </summary>
    public static class DatFile
    {
        const int FIELDS = 7;
        const int RECORD_LENGTH = FIELDS * 4;

        // "yyyyMMdd" to MetaStock's (year - 1900) * 10000 + month * 100 + day.
        public static float toDate(string date)
        {
            return int.Parse(date) - 19000000;
        }

        public static int recordCount(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                return recordCount(stream);
            }
        }

        public static float[] readRecord(string file, int index)
        {
            byte[] record = new byte[RECORD_LENGTH];
            using (FileStream stream = File.OpenRead(file))
            {
                // Index 0 is the header, so the first bar is at index 1, bytes 28 to 55.
                stream.Seek(index * RECORD_LENGTH, SeekOrigin.Begin);
                stream.Read(record, 0, RECORD_LENGTH);
            }
            float[] fields = new float[FIELDS];
            for (int i = 0; i < FIELDS; i++)
            {
                fields[i] = fromMBF(record, i * 4);
            }
            return fields;
        }

        // Writing at index recordCount appends a record and counts it in record 0.
        public static void writeRecord(string file, int index, float[] fields)
        {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
            {
                // The count is read first, while the freshly opened stream is still at byte 0.
                // With a count of 5 (header plus four bars), writing index 4 replaces the last
                // bar, while writing index 5 stores 6 and appends.
                if (index >= recordCount(stream))
                {
                    stream.Seek(2, SeekOrigin.Begin);
                    stream.Write(BitConverter.GetBytes((ushort)(index + 1)), 0, 2);
                }
                stream.Seek(index * RECORD_LENGTH, SeekOrigin.Begin);
                foreach (float field in fields)
                {
                    stream.Write(toMBF(field), 0, 4);
                }
            }
        }

        static int recordCount(FileStream stream)
        {
            byte[] header = new byte[4];
            // Reads from the stream's current position, so it gives the header count only on a
            // stream still at byte 0.
            stream.Read(header, 0, 4);
            return BitConverter.ToUInt16(header, 2);
        }

        static byte[] toMBF(float value)
        {
            if (value == 0)
                return new byte[4];
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            int sign = (bits >> 31) & 1, exponent = (bits >> 23) & 0xFF, mantissa = bits & 0x7FFFFF;
            // MBF keeps the sign in the top bit of the third byte and the exponent, raised by 2,
            // in the fourth; 1.0f (sign 0, exponent 127, mantissa 0) becomes the bytes 0, 0, 0,
            // 129.
            return new byte[] { (byte)mantissa, (byte)(mantissa >> 8), (byte)(((mantissa >> 16) & 0x7F) | sign << 7), (byte)(exponent + 2) };
        }

        static float fromMBF(byte[] mbf, int offset)
        {
            // An exponent byte of 0 means zero in MBF, matching the four zero bytes toMBF writes
            // for 0.
            if (mbf[offset + 3] == 0)
                return 0;
            int sign = mbf[offset + 2] >> 7, exponent = mbf[offset + 3] - 2;
            int mantissa = (mbf[offset + 2] & 0x7F) << 16 | mbf[offset + 1] << 8 | mbf[offset];
            return BitConverter.ToSingle(BitConverter.GetBytes(sign << 31 | exponent << 23 | mantissa), 0);
        }
    }
}
