/*
 * Reads the byte layouts NVEncoder and VEncoder write. NVDecoder looks up a named field in a list
 * of length-prefixed name and value entries: it scans from its current position and wraps round
 * once. VDecoder reads unnamed values in order with a moving position. The typed readers return 0
 * or null when a field is missing or runs past the data. Strings carry a trailing zero byte, which
 * the readers drop.
 */
using System;
using System.Text;

namespace Telvovo.Utils
{
    public class NVDecoder
    {
        private byte[]  data;
        /// <summary>
        /// Offset of the next entry to scan; kept between calls, so fields read in written order
        /// each match the first entry checked.
        /// </summary>
        private int     pos;

        public NVDecoder(byte[] data)
        {
            this.data = data;
            this.pos = 0;
        }

        /// <summary>
        /// Drops the trailing zero byte; a missing or empty value gives null.
        /// </summary>
        public string ReadString(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length > 0)
            {
                return Encoding.UTF8.GetString(srv, 0, srv.Length - 1);
            }
            return null;
        }

        /// <summary>
        /// Scans from pos to the end, wraps to 0 and continues until it is back at the start. It
        /// returns a copy of the first matching value. With entries A, B and C and pos at B, a
        /// lookup of A checks B and C, wraps, then matches A. Any entry that runs past the data
        /// resets pos to 0 and returns null.
        /// </summary>
        public byte[] ReadData(string name)
        {
            if (data == null) return null;

            var start = pos;
            var flag  = 0;

            // flag marks the wrap; after it the loop runs only while pos is below the starting
            // offset.
            while (flag == 0 || pos < start)
            {
                if (pos + 4 >= data.Length)
                {
                    pos = 0;
                    return null;
                }

                var length = BitConverter.ToInt32(data, pos);
                pos += 4;
                if (pos + length >= data.Length)
                {
                    pos = 0;
                    return null;
                }

                var flname = Encoding.UTF8.GetString(data, pos, length);
                var findit = (name == flname);
                pos += length;

                if (pos + 4 >= data.Length)
                {
                    pos = 0;
                    return null;
                }

                length = BitConverter.ToInt32(data, pos);
                pos += 4;
                if (pos + length > data.Length)
                {
                    pos = 0;
                    return null;
                }

                // start is reused to hold the value's offset for the copy.
                if (findit) start = pos;
                pos += length;
                // Reaching the end wraps pos, so the next lookup restarts at the first entry.
                if (pos >= data.Length)
                {
                    flag = 1;
                    pos = 0;
                }

                if (findit)
                {
                    var srv = new byte[length];
                    Array.Copy(data, start, srv, 0, length);
                    return srv;
                }
            }
            return null;
        }

        /// <summary>
        /// Only values of exactly 8 bytes are decoded; anything else gives 0, the same as a stored
        /// 0.
        /// </summary>
        public long ReadInt64(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length == 8)
            {
                return BitConverter.ToInt64(srv, 0);
            }
            return 0;
        }

        public ulong ReadUInt64(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length == 8)
            {
                return BitConverter.ToUInt64(srv, 0);
            }
            return 0;
        }

        public double ReadDouble(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length == 8)
            {
                return BitConverter.ToDouble(srv, 0);
            }
            return 0;
        }

        public uint ReadUInt(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length == 4)
            {
                return BitConverter.ToUInt32(srv, 0);
            }
            return 0;
        }

        public int ReadInt(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length == 4)
            {
                return BitConverter.ToInt32(srv, 0);
            }
            return 0;
        }

        /// <summary>
        /// Only a 1-byte value is decoded; anything else gives 0.
        /// </summary>
        public byte ReadByte(string name)
        {
            var srv = ReadData(name);
            if (srv != null && srv.Length == 1)
            {
                return srv[0];
            }
            return 0;
        }
    }

    public class VDecoder
    {
        private byte[]  data;
        private int     pos;
        /// <summary>
        /// Can be smaller than data.Length after Reset, so a reused buffer is read only up to its
        /// valid part.
        /// </summary>
        private int     dataSize;

        public VDecoder(byte[] data)
        {
            this.data = data;
            this.pos = 0;
            if (data != null) this.dataSize = data.Length;
        }

        public void Reset(byte[] data, int dataSize)
        {
            this.data     = data;
            this.dataSize = dataSize;
            this.pos      = 0;
        }

        public string ReadString()
        {
            var index = ReadDataSrv(4);
            if (index >= 0)
            {
                var length = BitConverter.ToInt32(data, index);
                // The stored length counts the trailing zero byte, which the decode leaves out.
                var newpos = ReadDataSrv(length);
                if (newpos >= 0)
                    return Encoding.UTF8.GetString(data, newpos, length - 1);
            }
            return null;
        }

        /// <summary>
        /// Reserves length bytes and returns their start. When they don't fit, it returns -1 and
        /// moves pos to the end, so every later read fails too: with dataSize 10, pos 8 and length
        /// 4, it gives -1 and pos 10.
        /// </summary>
        private int ReadDataSrv(int length)
        {
            int oldpos;

            oldpos = pos;
            if (pos + length > this.dataSize)
            {
                oldpos = -1;
                pos = this.dataSize;
            }
            else
                pos = pos + length;

            return oldpos;
        }
    
        /// <summary>
        /// Reads a 4-byte length, then copies that many bytes.
        /// </summary>
        public byte[] ReadData()
        {
            int index = ReadDataSrv(4);
            if (index >= 0)
            {
                int length = BitConverter.ToInt32(data, index);
                int newpos = ReadDataSrv(length);
                if (newpos >= 0)
                {
                    byte[] srv = new byte[length];
                    Array.Copy(data, newpos, srv, 0, length);
                    return srv;
                }
            }
            return null;
        }

        /// <summary>
        /// Fixed-size reads have no length prefix and give 0 once the data runs out.
        /// </summary>
        public long ReadInt64()
        {
            int newpos = ReadDataSrv(8);
            if (newpos >= 0)
            {
                return BitConverter.ToInt64(data, newpos);
            }
            return 0;
        }

        public ulong ReadUInt64()
        {
            int newpos = ReadDataSrv(8);
            if (newpos >= 0)
            {
                return BitConverter.ToUInt64(data, newpos);
            }
            return 0;
        }

        public double ReadDouble()
        {
            int newpos = ReadDataSrv(8);
            if (newpos >= 0)
            {
                return BitConverter.ToDouble(data, newpos);
            }
            return 0;
        }

        public uint ReadUInt()
        {
            int newpos = ReadDataSrv(4);
            if (newpos >= 0)
            {
                return BitConverter.ToUInt32(data, newpos);
            }
            return 0;
        }

        public int ReadInt()
        {
            int newpos = ReadDataSrv(4);
            if (newpos >= 0)
            {
                return BitConverter.ToInt32(data, newpos);
            }
            return 0;
        }

        public byte ReadByte()
        {
            int newpos = ReadDataSrv(1);
            if (newpos >= 0)
            {
                return data[newpos];
            }
            return 0;
        }
    }
}
