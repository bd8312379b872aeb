/*
 * Reads the first command-line word and forwards it to native functions in vspdctl.dll that create
 * or remove pairs of named serial ports. Main is the only entry point, and of the imported
 * functions only CreatePair and DeleteAll are reached from it. Any other word, or too few
 * arguments, ends the program without a native call.
 */
using System;
using System.Runtime.InteropServices;
namespace vspdCmd
{
    class Program
    {
        // dllimport handle maxportname
        private const int MAX_PORTNAME_LEN = 6;

        // dllimport handle creatpair
        [DllImport("vspdctl.dll")]
        public static extern bool CreatePair(string comName1, string comName2);

        // deletepair deleteall
        [DllImport("vspdctl.dll")]
        public static extern bool DeletePair(string comName);
        [DllImport("vspdctl.dll")]
        public static extern bool DeleteAll() ;

        // setstrictbaud
        [DllImport("vspdctl.dll")]
        public static extern bool SetStrictBaudrateName86(string comName, bool isStrictBaudrate);
        [DllImport("vspdctl.dll")]
        public static extern bool SetStrictBaudrateHandle86(IntPtr handle, bool isStrictBaudrate);
        [DllImport("vspdctl.dll")]
        public static extern bool SetStrictBaudrate86(string comName, bool isStrictBaudrate);

        // setbreak
        [DllImport("vspdctl.dll")]
        public static extern bool SetBreak86(string comName, bool isBreak);

        // query struct
        public struct _VSBUS_QUERY
        {
            private UInt64 Size;
            private UInt64 QueryType;
        };  // VSBUS_QUERY

        public struct _VSBUS_QUERY_EX
        {
            private UInt64 Size;
            private UInt64 QueryType;
            /// <summary>
            /// PortName is marshalled inline as a fixed buffer of MAX_PORTNAME_LEN (6) characters
            /// that includes the terminator, so a name longer than five characters is cut short.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr,
                SizeConst = MAX_PORTNAME_LEN)]
            private string PortName;
        };  // VSBUS_QUERY_EX

        // query	
        [DllImport("vspdctl.dll")]
        public static extern bool QueryBus86(
            IntPtr inBufferPtr,
            long inBufferSize,
            IntPtr outBufferPtr,
            long outBufferSize);

        // setwiring
        [DllImport("vspdctl.dll")]
        public static extern bool SetWiring86(string comName, IntPtr bufferPtr, long bufferSize);

        // setacclist
        [DllImport("vspdctl.dll")]
        public static extern bool SetAccessList86(string comName, IntPtr bufferPtr, long bufferSize);

        static void Main(string[] args)
        {
            // With no arguments there is no command to dispatch, so Main returns at once.
            if (args.Length < 1)
            {
                return;
            }

            switch (args[0])
            {
                // createpair COM1 COM2
                case "createpair":
                    {
                        // createpair needs two port names after the command word: "createpair COM1
                        // COM2" gives args.Length 3, while "createpair COM1" gives 2 and creates
                        // nothing.
                        if (args.Length < 3)
                        {
                            return;
                        }

                        // The bool returned by the native call is not read, so neither the output
                        // nor the exit code shows whether the pair was created.
                        CreatePair( args[1], args[2]);
                        break;
                    }
                // deleteall
                case "deleteall":
                    {
                        DeleteAll();
                        break;
                    }
                // Any unrecognised word lands here and does nothing, including "deletepair", which
                // has an import but no case.
                default:
                    {
                        break;
                    }
            }
        }
    }
}
