/*
 * Publishes the latest bid and ask for one symbol through a named shared-memory block backed by
 * the system paging file. The constructor creates the block, each Write maps a view, copies two
 * doubles in and unmaps it, and Close releases the handle, after which Write does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace LMaxFeeder
{
    public class QuoteWriter
    {
        public string Symbol { get; private set; }
        /// <summary>
        /// Passing this handle value instead of a file handle makes CreateFileMappingW back the
        /// mapping with the paging file.
        /// </summary>
        private readonly static IntPtr InvalidHandleValue = new IntPtr(-1);
        private IntPtr hMapFile;



        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr CreateFileMappingW(
            IntPtr _hFile, IntPtr _lpSecurityAttrs, UInt32 _flProtect,
            UInt32 _maxSizeHigh, UInt32 _maxSizeLow, string _lpName);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern uint CloseHandle(IntPtr _handle);


        [DllImport("kernel32.dll", EntryPoint = "OpenFileMappingW",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr OpenFileMappingW(
            UInt32 _dwAccess, UInt32 _bInheritHandle, string _lpName);

        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr MapViewOfFile(
            IntPtr _hFileMapping, UInt32 _dwAccess, UInt32 _offHigh, UInt32 _offLow, UInt32 _nBytes);

        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern uint UnmapViewOfFile(IntPtr _lpBaseAddress);


        public QuoteWriter(string symbol)
        {
            Symbol = symbol;
            // Creates 24 read-write bytes named by prefix plus symbol, so "EURUSD" gives
            // "newagefeeder_EURUSD"; a failed create leaves a null handle.
            hMapFile = CreateFileMappingW(InvalidHandleValue, IntPtr.Zero, 0x04, 0, 0x18, "newagefeeder_" + symbol);
        }

        public void Close()
        {
            // A failed create gives a null handle. A closed writer writes nothing and is not
            // closed twice.
            if (hMapFile != IntPtr.Zero)
                CloseHandle(hMapFile);
            hMapFile = IntPtr.Zero;
        }



        public void Write(double bid, double ask)
        {
            if (hMapFile != IntPtr.Zero)
            {
                // Maps a writable view of the whole 24-byte block from offset 0.
                IntPtr pBuf = MapViewOfFile(hMapFile, 0x02, 0, 0, 0x18);
                if (pBuf != IntPtr.Zero)
                {
                    // Bid fills bytes 0 to 7 and ask fills bytes 8 to 15, each in the machine's
                    // byte order.
                    Marshal.Copy(BitConverter.GetBytes(bid), 0, pBuf + (0x00), 8);
                    Marshal.Copy(BitConverter.GetBytes(ask), 0, pBuf + (0x08), 8);

                    // Unmapping after every write keeps no view open between calls.
                    UnmapViewOfFile(pBuf);
                }
            }
        }
    }
}
