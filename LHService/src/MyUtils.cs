/*
 * Reads, checks and rewrites the INI configuration used by the service, and appends timestamped
 * lines to a daily log file. Each read or write builds a new parser through GetParser and reopens
 * config.ini, so nothing is cached between calls. Values pass through the file as text:
 * Reflect2Str turns int, uint, bool and Parity values into strings for UpdateIni, and
 * Str2ConfigType turns strings back for SelectIni, so the two must stay in step. CheckIni only
 * reports whether every expected key is present, and callers decide what to do when it returns
 * false.
 */
namespace LHService
{
    using System.IO;
    using System.IO.Ports;
    using System.Collections.Generic;
    using System.Text;
    using IniParser;
    using IniParser.Model;
    using IniParser.Parser;
    using System;
    using System.Net.NetworkInformation;

    class MyUtils
    {
        /// <summary>
        /// Resolves to two directories above the application base; SaveRecord's log folder and the
        /// LHClient.exe path in Service1 use the same two-level relative path.
        /// </summary>
        private static string iniFileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\..\config.ini";
        // UTF-8 without a byte order mark, so non-ASCII values survive a read and rewrite.
        private static Encoding encoding = new UTF8Encoding(false);

        /// <summary>
        /// Maps the one-letter codes stored in config.ini to Parity values; Str2ConfigType looks
        /// them up here, so a code not in this table, such as a lowercase "n", throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, Parity> strParity = new Dictionary<string, Parity>{
            { "N", Parity.None },
            { "S", Parity.Space },
            { "E", Parity.Even },
            { "O", Parity.Odd },
            { "M", Parity.Mark}
        };
        /// <summary>
        /// Inverse of strParity, used by Reflect2Str; both tables must hold the same five pairs so
        /// that a Parity written by UpdateIni reads back unchanged.
        /// </summary>
        public static Dictionary<Parity, string> parityStr = new Dictionary<Parity, string>{
            { Parity.None, "N" },
            { Parity.Space, "S" },
            { Parity.Even, "E" },
            { Parity.Odd, "O" },
            { Parity.Mark, "M"}
        };

        /// <summary>
        /// A new parser is built on every call, so reads and writes share no parser state.
        /// </summary>
        private static FileIniDataParser GetParser()
        {
            IniDataParser dataParser = new IniDataParser();
            dataParser.Configuration.AllowCreateSectionsOnFly = true;
            // Duplicate keys and sections are tolerated and malformed lines are skipped, so a
            // hand-edited file containing such lines still loads instead of throwing.
            dataParser.Configuration.AllowDuplicateKeys = true;
            dataParser.Configuration.AllowDuplicateSections = true;
            dataParser.Configuration.SkipInvalidLines = true;
            return new FileIniDataParser(dataParser);
        }

        /// <summary>
        /// Returns false when the file is missing or when any expected key under Common, Device or
        /// CaptureAmount reads as null. Every key is checked even after one fails, but the result
        /// does not say which key was missing. A key with an empty value counts as present, and
        /// values are not parsed, so a non-numeric tickInterval still passes.
        /// </summary>
        public static bool CheckIni()
        {
            bool ok = true;
            // A missing file is reported as false here, before ReadFile is called.
            if (!File.Exists(iniFileName))
            {
                return false;
            }
            IniData data = GetParser().ReadFile(iniFileName, encoding);
            if (data["Common"]["initUrl"] == null)
            {
                ok = false;
            }
            if (data["Common"]["updateUrl"] == null)
            {
                ok = false;
            }
            if (data["Common"]["supportAlipay"] == null)
            {
                ok = false;
            }
            if (data["Common"]["supportWechat"] == null)
            {
                ok = false;
            }
            if (data["Common"]["hotkey"] == null)
            {
                ok = false;
            }
            if (data["Common"]["supportLog"] == null)
            {
                ok = false;
            }
            if (data["Common"]["tickInterval"] == null)
            {
                ok = false;
            }
            if (data["Common"]["checkPasswordMessed"] == null)
            {
                ok = false;
            }
            if (data["Common"]["restartBarcodeHook"] == null)
            {
                ok = false;
            }
            if (data["Common"]["resetTopmost"] == null)
            {
                ok = false;
            }
            if (data["Common"]["enableDoubleClick"] == null)
            {
                ok = false;
            }
            if (data["Common"]["checkNetStatusUrl"] == null)
            {
                ok = false;
            }
            if (data["Common"]["checkNetStatusTimeout"] == null)
            {
                ok = false;
            }
            if (data["Common"]["serviceName"] == null)
            {
                ok = false;
            }
            if (data["Common"]["servicePath"] == null)
            {
                ok = false;
            }
            if (data["Common"]["checkEnvironmentForm"] == null)
            {
                ok = false;
            }
            if (data["Common"]["barcodeHookScanPopInterval"] == null)
            {
                ok = false;
            }
            if (data["Common"]["ignoreUpdate"] == null)
            {
                ok = false;
            }
            if (data["Common"]["form1X"] == null)
            {
                ok = false;
            }
            if (data["Common"]["form1Y"] == null)
            {
                ok = false;
            }
            if (data["Common"]["form1W"] == null)
            {
                ok = false;
            }
            if (data["Common"]["form1H"] == null)
            {
                ok = false;
            }
            if (data["Common"]["floatingformX"] == null)
            {
                ok = false;
            }
            if (data["Common"]["floatingformY"] == null)
            {
                ok = false;
            }
            if (data["Common"]["meid"] == null)
            {
                ok = false;
            }
            if (data["Device"]["scannerGun"] == null)
            {
                ok = false;
            }
            if (data["Device"]["keyInterval"] == null)
            {
                ok = false;
            }
            if (data["Device"]["scanEndKey"] == null)
            {
                ok = false;
            }
            if (data["Device"]["scanMinLength"] == null)
            {
                ok = false;
            }
            if (data["Device"]["scannerInspiryPPB311"] == null)
            {
                ok = false;
            }
            if (data["Device"]["scannerInspiryRC551"] == null)
            {
                ok = false;
            }
            if (data["Device"]["scannerInterval"] == null)
            {
                ok = false;
            }
            if (data["Device"]["printerType"] == null)
            {
                ok = false;
            }
            if (data["Device"]["printerBaudrate"] == null)
            {
                ok = false;
            }
            if (data["Device"]["printerName"] == null)
            {
                ok = false;
            }
            if (data["Device"]["printerPageSize"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["supportClientShow"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialPortInName"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialPortOutName"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["herSerialPortName"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialPortBuadRate"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialPortParity"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialPortOutKeepAlive"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialReceiveInterval"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["serialPortPhysicsName"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["hasInstallPhyDev"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["topClassName"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["posInEnum"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["matchType"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["posInParent"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["prevText"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["parentText"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["amountPrefix"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["amountSuffix"] == null)
            {
                ok = false;
            }
            if (data["CaptureAmount"]["captureWindowsAmountInterval"] == null)
            {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Changes one key by reading the whole file, merging a single-entry IniData over it and
        /// writing the whole file back, so the other keys are kept while the file is rewritten in
        /// full. For example, UpdateIni("Device", "printerBaudrate", 9600) stores
        /// printerBaudrate=9600 under [Device], adding the section or key if it is not there yet.
        /// </summary>
        public static void UpdateIni(string section, string key, object value)
        {
            IniData data = new IniData();
            // The value is turned into text before the file is read, so a type Reflect2Str cannot
            // handle throws before the file is touched.
            data[section][key] = Reflect2Str(value);
            //update to file
            FileIniDataParser parser = GetParser();
            // Precondition: config.ini must already exist, since its path goes straight to
            // ReadFile.
            IniData DataInFile = parser.ReadFile(iniFileName, encoding);
            DataInFile.Merge(data);
            parser.WriteFile(iniFileName, DataInFile, encoding);
        }

        /// <summary>
        /// Reads the whole file on every call and converts the raw string with Str2ConfigType;
        /// callers cast the returned object to the type they passed. A missing key arrives as null,
        /// which stays null for string, becomes 0 for int and uint through Convert, and throws for
        /// bool and Parity.
        /// </summary>
        public static object SelectIni(string section, string key, Type type)
        {
            return Str2ConfigType(GetParser().ReadFile(iniFileName, encoding)[section][key], type);
        }

        /// <summary>
        /// Turns a value into the text stored in config.ini: bools become "1" or "0", Parity values
        /// become their letter from parityStr, and anything else is cast to string. A null value
        /// throws at GetType, and a type outside these, such as double, throws
        /// InvalidCastException.
        /// </summary>
        public static string Reflect2Str(object value)
        {
            Type type = value.GetType();
            string ret;
            if (type.Equals(typeof(int)))
            {
                ret = Convert.ToString((int)value);
            }else if (type.Equals(typeof(uint))){
                ret = Convert.ToString((uint)value);
            }else if(type.Equals(typeof(bool))){
                // Stored as 1 or 0 because Str2ConfigType treats only the exact text "1" as true.
                ret = (bool)value ? "1" : "0";
            }else if (type.Equals(typeof(Parity))){
                ret = parityStr[(Parity)value];
            }else{
                ret = (string)value;
            }
            return ret;
        }

        /// <summary>
        /// Reverse of Reflect2Str, chosen by the requested type rather than by the text. Numbers go
        /// through Convert, so "abc" read as int throws FormatException and "-1" read as uint
        /// throws OverflowException.
        /// </summary>
        public static object Str2ConfigType(string str, Type type)
        {
            object ret;
            if (type.Equals(typeof(int)))
            {
                ret = Convert.ToInt32(str);
            }
            else if (type.Equals(typeof(uint)))
            {
                ret = Convert.ToUInt32(str);
            }
            else if (type.Equals(typeof(bool)))
            {
                // Only the exact text "1" is true; "true", "yes" or " 1" all read as false.
                ret = str.Equals("1") ? true : false;
            }
            else if (type.Equals(typeof(Parity)))
            {
                ret = strParity[str];
            }
            else
            {
                ret = str;
            }
            return ret;
        }

        /// <summary>
        /// Appends one line to a per-day log file and swallows every exception, so a logging
        /// failure never reaches the caller, including OnStart in Service1. Null or empty content
        /// writes nothing.
        /// </summary>
        public static void SaveRecord(string content)
        {
            if (string.IsNullOrEmpty(content))
                return;

            // Each entry is "##", a local timestamp with milliseconds, a space, the text and a
            // line break.
            content = "##" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff ") + content + Environment.NewLine;

            FileStream fs = null;
            StreamWriter sw = null;

            try
            {
                // The log folder sits two levels above the application base and is created on
                // first use.
                string fpath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\..\log\";

                if (!Directory.Exists(fpath))
                    Directory.CreateDirectory(fpath);
                // The file name carries the current date as yyyyMMdd, so a new file starts each
                // day; Append mode creates the file if absent and otherwise writes at its end.
                using (fs = new FileStream(Path.Combine(fpath,string.Format("Service{0:yyyyMMdd}.log", DateTime.Now)), FileMode.Append, FileAccess.Write))
                {
                    using (sw = new StreamWriter(fs))
                    {
                        sw.Write(content);

                        if (sw != null)
                            sw.Close();

                    }
                    if (fs != null)
                        fs.Close();
                }
            }
            catch
            {
                
            }
        }
    }
}
