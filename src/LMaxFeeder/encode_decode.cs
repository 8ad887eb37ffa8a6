/*
 * Writes and reads a flat binary format. Numbers are fixed-size in BitConverter's machine byte
 * order, and arrays and strings are a four-byte length followed by the bytes, with strings in
 * UTF-8. Nothing in the bytes marks a type, so the decoder must read fields in the same order the
 * encoder added them. MainWindow uses the decoder to pull one string from each log pipe request.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LMaxFeeder
{
    #region v_encoder
    /// <summary>
    /// Bytes accumulate until reset. output returns the internal list itself, so later add calls
    /// change what a caller already holds.
    /// </summary>
    public class v_encoder
    {
        public void reset()
        {
            _output.Clear();
        }

        public void addByte(byte value)
        {
            _output.Add(value);
        }

        public void addInt(int value)
        {
            _output.AddRange(BitConverter.GetBytes(value));
        }

        public void addUInt(uint value)
        {
            _output.AddRange(BitConverter.GetBytes(value));
        }

        public void addInt64(Int64 value)
        {
            _output.AddRange(BitConverter.GetBytes(value));
        }

        public void addUInt64(UInt64 value)
        {
            _output.AddRange(BitConverter.GetBytes(value));
        }

        public void addDouble(double value)
        {
            _output.AddRange(BitConverter.GetBytes(value));
        }

        public void addArray(byte[] data)
        {
            addInt(data == null ? 0 : data.Length);
            if (data != null)
                _output.AddRange(data);
        }

        /// <summary>
        /// For "ab" this appends the length 2 as four bytes, then two UTF-8 bytes, six bytes in
        /// all.
        /// </summary>
        public void addString(string value)
        {
            // Null and empty both write a zero length, so the decoder gives back "" for either.
            byte[] bytes = value == null ? null : Encoding.UTF8.GetBytes(value);
            addInt(bytes == null ? 0 : bytes.Length);
            if (bytes != null)
                _output.AddRange(bytes);
        }

        public List<byte> output()
        {
            return _output;
        }

        //variables
        List<byte> _output = new List<byte>();
    }//v_encoder
    #endregion v_encoder

    #region v_decoder
    public class v_decoder
    {
        public v_decoder(byte[] input)
        {
            reset(input);
        }

        public void reset(byte[] input)
        {
            data = input;
            pos = 0;
        }

        /// <summary>
        /// Reserves size bytes at pos and records their start in popIndex. If fewer remain, pos
        /// jumps to the end, so this read and every later one return zero or empty. For example,
        /// with 6 bytes a first readInt takes bytes 0 to 3; a second needs 4 but only 2 remain, so
        /// it returns 0 and pos becomes 6.
        /// </summary>
        bool pop(int size)
        {
            popIndex = pos;
            popSize = size;
            if (size <= data.Length - pos)
            {
                pos += size;
                return true;
            };
            pos = data.Length;
            return false;
        }

        public byte readByte()
        {
            return pop(1) ? data[popIndex] : (byte)0;
        }

        public int readInt()
        {
            return pop(4) ? BitConverter.ToInt32(data, popIndex) : 0;
        }

        public uint readUInt()
        {
            return pop(4) ? BitConverter.ToUInt32(data, popIndex) : 0;
        }


        public Int64 readInt64()
        {
            return pop(8) ? BitConverter.ToInt64(data, popIndex) : 0;
        }

        public UInt64 readUInt64()
        {
            return pop(8) ? BitConverter.ToUInt64(data, popIndex) : 0;
        }

        public double readDouble()
        {
            return pop(8) ? BitConverter.ToDouble(data, popIndex) : 0;
        }

        public byte[] readArray()
        {
            int sz = readInt();
            // A zero or negative length gives an empty array. A length larger than what remains
            // also gives an empty array and leaves the decoder at its end.
            if (sz > 0 && pop(sz))
            {
                byte[] o = new byte[sz];
                Array.Copy(data, popIndex, o, 0, sz);
                return o;
            }
            else
                return new byte[] { };
        }

        public string readString()
        {
            byte[] arr = readArray();
            // An empty array, from a zero length or a short buffer, returns "" rather than null.
            if (arr.Length > 0)
                return Encoding.UTF8.GetString(arr);
            else
                return "";
        }

        byte[] data;
        int pos;
        int popIndex;
        int popSize;

    }//v_decoder
    #endregion v_decoder
}
