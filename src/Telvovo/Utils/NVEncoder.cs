/*
 * Builds the byte layouts NVDecoder and VDecoder read. NVEncoder appends named entries, each a
 * 4-byte name length, the UTF-8 name, a 4-byte value length and the value; it skips empty names
 * and values. VEncoder appends unnamed values in call order, to be read back in the same order.
 * Add returns the encoder for chaining, and numbers use BitConverter's machine byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Telvovo.Utils
{
    public class NVEncoder
    {
        private List<byte> data;

        public NVEncoder()
        {
            this.data = new List<byte>();
        }

        public static NVEncoder Create(string name, string value)
        {
            return new NVEncoder().Add(name, value);
        }

        /// <summary>
        /// Null or empty strings are left out, so a lookup of that name gets null as for a missing
        /// one. "ab" is stored as 3 bytes, the last 0.
        /// </summary>
        public NVEncoder Add(string name, string value)
        {
            if (String.IsNullOrEmpty(value)) return this;

            var addData = new List<byte>();
            addData.AddRange(Encoding.UTF8.GetBytes(value));
            addData.Add(0);

            Add(name, addData.ToArray());

            return this;
        }

        public NVEncoder Add(string name, byte[] data)
        {
            if (String.IsNullOrEmpty(name)) return this;
            // Empty entries are skipped rather than written.
            if (data == null || data.Length == 0) return this;

            // name
            var dataname = Encoding.UTF8.GetBytes(name);
            this.data.AddRange(BitConverter.GetBytes(dataname.Length));
            this.data.AddRange(dataname);

            // data
            this.data.AddRange(BitConverter.GetBytes(data.Length));
            this.data.AddRange(data);

            return this;
        }

        /// <summary>
        /// Sizes match the checks in NVDecoder: int and uint take 4 bytes, long, ulong and double
        /// take 8, and byte takes 1.
        /// </summary>
        public NVEncoder Add(string name, int value)
        {
            return Add(name, BitConverter.GetBytes(value));
        }
        public NVEncoder Add(string name, uint value)
        {
            return Add(name, BitConverter.GetBytes(value));
        }

        public NVEncoder Add(string name, ulong value)
        {
            return Add(name, BitConverter.GetBytes(value));
        }
        public NVEncoder Add(string name, long value)
        {
            return Add(name, BitConverter.GetBytes(value));
        }
        public NVEncoder Add(string name, double value)
        {
            return Add(name, BitConverter.GetBytes(value));
        }
        public NVEncoder Add(string name, byte value)
        {
            return Add(name, new[] { value });
        }

        public byte[] ToPackage()
        {
            return this.data.ToArray();
        }
    }

    public class VEncoder
    {
        private List<byte> data;

        public VEncoder()
        {
            this.data = new List<byte>();
        }

        /// <summary>
        /// Clears the bytes so the encoder can be reused.
        /// </summary>
        public void Reset()
        {
            this.data.Clear();
        }

        public VEncoder Add(string value)
        {
            // A null or empty string is written as length 1 and a lone zero byte, which VDecoder
            // reads as an empty string; "ab" is written as length 3, then a, b and 0.
            if (String.IsNullOrEmpty(value)) value = "";

            var dataValue = Encoding.UTF8.GetBytes(value);
            this.data.AddRange(BitConverter.GetBytes(dataValue.Length + 1));
            this.data.AddRange(dataValue);
            this.data.Add(0);

            return this;
        }

        public VEncoder Add(byte[] data)
        {
            // Null is written as length 0, so the fields that follow stay in place.
            if (data == null) data = new byte[0];

            // data
            this.data.AddRange(BitConverter.GetBytes(data.Length));
            this.data.AddRange(data);

            return this;
        }

        /// <summary>
        /// Numbers carry no prefix, so the reader must call the matching typed read.
        /// </summary>
        public VEncoder Add(int value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
            return this;
        }
        public VEncoder Add(uint value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public VEncoder Add(ulong value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
            return this;
        }
        public VEncoder Add(long value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
            return this;
        }
        public VEncoder Add(double value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
            return this;
        }
        public VEncoder Add(byte value)
        {
            this.data.Add(value);
            return this;
        }

        public byte[] ToArray()
        {
            return this.data.ToArray();
        }
    }
}
