/*
 * Runs one command named by the first argument against a native virtual serial port library and
 * appends the outcome to a daily log file. Main picks the command: createpair passes two port
 * names to CreatePair, deleteall calls DeleteAll, and querybus fills an unmanaged query record,
 * reads back the chained port records and logs each port's partner. Every log line goes through
 * SaveRecord, which also receives any exception Main catches, so failures end up in the log rather
 * than on the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace vspdCmd64
{
    internal class Program
    {
        /// <summary>
        /// Used as SizeConst for PortName; ByValTStr counts the terminating null, so at most 5
        /// characters of a name fit.
        /// </summary>
        private const int MAX_PORTNAME_LEN = 6;

        // Room for the ports that querybus asks for: one record and one name each.
        private const int QUERY_OUT_BUFFER_SIZE = 4096;

        [DllImport("vspdctl64.dll", EntryPoint = "CreatePair")]
        public static extern bool CreatePair(string comName1, string comName2);

        [DllImport("vspdctl64.dll", EntryPoint = "DeletePair")]
        public static extern bool DeletePair(string comName);

        [DllImport("vspdctl64.dll", EntryPoint = "DeleteAll")]
        public static extern bool DeleteAll();

        [DllImport("vspdctl64.dll", EntryPoint = "SetStrictBaudrateName")]
        public static extern bool SetStrictBaudrateName(string comName, bool isStrictBaudrate);

        [DllImport("vspdctl64.dll", EntryPoint = "SetStrictBaudrateHandle")]
        public static extern bool SetStrictBaudrateHandle(IntPtr handle, bool isStrictBaudrate);

        [DllImport("vspdctl64.dll", EntryPoint = "SetStrictBaudrate")]
        public static extern bool SetStrictBaudrate(string comName, bool isStrictBaudrate);

        [DllImport("vspdctl64.dll", EntryPoint = "SetBreak")]
        public static extern bool SetBreak(string comName, bool isBreak);

        [DllImport("vspdctl64.dll", EntryPoint = "QueryBus")]
        public static extern bool QueryBus(IntPtr inBufferPtr, long inBufferSize, IntPtr outBufferPtr, long outBufferSize);

        [DllImport("vspdctl64.dll", EntryPoint = "SetWiring")]
        public static extern bool SetWiring(string comName, IntPtr bufferPtr, long bufferSize);

        [DllImport("vspdctl64.dll", EntryPoint = "SetAccessList")]
        public static extern bool SetAccessList(string comName, IntPtr bufferPtr, long bufferSize);

        private static void Main(string[] args)
        {
            try
            {
                // With no arguments the program exits without writing anything to the log.
                if (args.Length < 1)
                {
                    return;
                }
                // An unknown command matches no case and the program ends without logging.
                switch (args[0])
                {
                    case "createpair":
                        if (args.Length < 3)
                        {
                            return;
                        }
                        bool created = CreatePair(args[1], args[2]);
                        // Produces a line such as "##<timestamp> success to create A,B!", with
                        // "failed" when CreatePair returns false.
                        SaveRecord("##" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + (created ? " success" : " failed") + " to create " + args[1] + "," + args[2] + "!" + Environment.NewLine);
                        break;
                    case "deleteall":
                        // DeleteAll's result is not checked, and this command writes nothing to
                        // the log.
                        DeleteAll();
                        break;
                    case "querybus":
                        {
                            if (args.Length < 1)
                            {
                                return;
                            }
                            _VSBUS_QUERY_EX query = new _VSBUS_QUERY_EX();
                            query.QueryType = 2uL;
                            // Size carries the marshaled size of the record: two 8-byte fields
                            // plus a 6-byte ANSI name, padded to 24 bytes.
                            query.Size = (ulong)Marshal.SizeOf(query);
                            IntPtr inBuffer = Marshal.AllocHGlobal((int)query.Size);
                            IntPtr outBuffer = Marshal.AllocHGlobal(QUERY_OUT_BUFFER_SIZE);
                            try
                            {
                                // fDeleteOld is false because inBuffer was just allocated and
                                // holds no earlier structure whose contents would need freeing.
                                Marshal.StructureToPtr(query, inBuffer, false);
                                if (!QueryBus(inBuffer, (long)query.Size, outBuffer, QUERY_OUT_BUFFER_SIZE))
                                {
                                    SaveRecord("##" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " failed to query bus!" + Environment.NewLine);
                                    // Leaves the switch, but the finally block still runs first,
                                    // so both unmanaged buffers are freed on this path too.
                                    break;
                                }
                                // Records are chained by NextOffset; names and offsets count from
                                // the start of the buffer, and NameOffset 0 marks an empty bus.
                                List<_PORT_INFORMATION> ports = new List<_PORT_INFORMATION>();
                                // Keyed by Instance so a port's partner can be named through its
                                // ConnectedInstance; a repeated Instance keeps the last name read.
                                Dictionary<ulong, string> names = new Dictionary<ulong, string>();
                                // The first record starts at the beginning of the output buffer.
                                ulong offset = 0;
                                do
                                {
                                    // Each record is four ulongs in declaration order. For
                                    // example, if the record at 0 has NextOffset 64, the next pass
                                    // reads the record at buffer+64, and the loop ends when a
                                    // NextOffset of 0 is read.
                                    _PORT_INFORMATION port = (_PORT_INFORMATION)Marshal.PtrToStructure(new IntPtr(outBuffer.ToInt64() + (long)offset), typeof(_PORT_INFORMATION));
                                    if (port.NameOffset == 0)
                                    {
                                        break;
                                    }
                                    ports.Add(port);
                                    // Reads a null-terminated ANSI string starting NameOffset
                                    // bytes into the output buffer.
                                    names[port.Instance] = Marshal.PtrToStringAnsi(new IntPtr(outBuffer.ToInt64() + (long)port.NameOffset));
                                    offset = port.NextOffset;
                                }
                                while (offset != 0);
                                if (ports.Count == 0)
                                {
                                    SaveRecord("##" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " no port on the bus!" + Environment.NewLine);
                                }
                                foreach (_PORT_INFORMATION port in ports)
                                {
                                    // If ConnectedInstance has no entry in names, the lookup
                                    // throws, and the outer catch logs that exception instead.
                                    SaveRecord("##" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " port " + names[port.Instance] + " connected to " + names[port.ConnectedInstance] + Environment.NewLine);
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(inBuffer);
                                Marshal.FreeHGlobal(outBuffer);
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Any exception from parsing, marshaling or the native calls is written with its
                // full text, so Main itself never throws.
                SaveRecord("##" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " err:" + e + Environment.NewLine);
            }
        }

        /// <summary>
        /// Appends content unchanged to a per-day log file; callers supply their own timestamp and
        /// newline.
        /// </summary>
        public static void SaveRecord(string content)
        {
            // Null or empty content writes nothing and creates no file.
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            FileStream fileStream = null;
            StreamWriter streamWriter = null;
            try
            {
                // ApplicationBase is joined with "log\\" by plain concatenation; the folder is made
                // when it is missing.
                string logDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "log\\";
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);
                // One file per calendar day, such as 20240105.txt, so every record from that day
                // goes to the same file.
                string path = Path.Combine(logDir, $"{DateTime.Now:yyyyMMdd}.txt");
                // FileMode.Append creates the file when it is absent and positions writes at its
                // end, so earlier records are kept.
                using (fileStream = new FileStream(path, FileMode.Append, FileAccess.Write))
                {
                    using (streamWriter = new StreamWriter(fileStream))
                    {
                        streamWriter.Write(content);
                        streamWriter?.Close();
                    }
                    fileStream?.Close();
                }
            }
            catch
            {
            }
        }

        public struct _VSBUS_QUERY
        {
            private ulong Size;

            private ulong QueryType;
        }

        /// <summary>
        /// Matches the fixed part of each record read from the querybus output buffer; both offsets
        /// count from the buffer's start.
        /// </summary>
        public struct _PORT_INFORMATION
        {
            public ulong NextOffset;

            public ulong NameOffset;

            public ulong Instance;

            public ulong ConnectedInstance;
        }

        /// <summary>
        /// Sequential layout keeps the order Size, QueryType, PortName that StructureToPtr writes
        /// into the input buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _VSBUS_QUERY_EX
        {
            public ulong Size;

            public ulong QueryType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string PortName;
        }

        public struct _SERIAL_HANDFLOW
        {
            private ulong ControlHandShake;

            private ulong FlowReplace;

            private long XonLimit;

            private long XoffLimit;
        }

        public struct _SERIAL_LINE_CONTROL
        {
            private byte StopBits;

            private byte Parity;

            private byte WordLength;
        }

        public struct _VSERIAL_STATE
        {
            private ulong Opened;

            private ulong StrictBaudrate;

            private ulong Break;

            private ulong Reserved;
        }

        public struct _VSERIAL_WIRING
        {
            private byte DTR;

            private byte RTS;

            private byte OUT1;

            private byte OUT2;
        }

        /// <summary>
        /// Begins with the same four fields as _PORT_INFORMATION, followed by per-port counts,
        /// settings, wiring, flow control, state and access list.
        /// </summary>
        public struct _PORT_INFORMATION_EX
        {
            private ulong NextOffset;

            private ulong NameOffset;

            private ulong Instance;

            private ulong ConnectedInstance;

            private uint Application;

            private ulong OwnerPid;

            private uint TxCount;

            private uint RxCount;

            private ulong Baudrate;

            private _SERIAL_LINE_CONTROL LineControl;

            private _VSERIAL_WIRING Wiring;

            private _SERIAL_HANDFLOW HandFlow;

            private _VSERIAL_STATE State;

            private _ACCESS_LIST AccessList;
        }

        public struct _PROGRAM_ACCESS
        {
            private ushort[] Mask;

            private long AccessState;
        }

        /// <summary>
        /// Count sits before the list array of _PROGRAM_ACCESS entries.
        /// </summary>
        public struct _ACCESS_LIST
        {
            private uint Count;

            private _PROGRAM_ACCESS[] list;
        }
    }
}
