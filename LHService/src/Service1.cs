/*
 * Runs as the LHService Windows service: on start it makes sure the virtual serial port driver is
 * running, creates a virtual port pair named in config.ini, then launches the LHClient program. A
 * step that cannot run its tool logs the error through MyUtils.SaveRecord, and OnStart goes on to
 * the next. Stopping the service does nothing.
 */
namespace LHService{
    using System;
    using System.Diagnostics;
    using System.ServiceProcess;
    using System.ComponentModel;

    public class Service1 : ServiceBase
    {
        private IContainer components;
        /// <summary>
        /// Cleared only by the start argument checked in OnStart, and read by StartLHClient.
        /// </summary>
        private bool needStartLHClient = true;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Only the first start argument is examined, and it must match "--unstartLHClient"
            // exactly; with any other argument the client still starts.
            if (args.Length != 0 && args[0] == "--unstartLHClient")
            {
                needStartLHClient = false;
            }
            CheckAndInstallVSPD();
            CreateVirtualPorts();
            StartLHClient();
        }

        protected override void OnStop()
        {

        }

        private void CheckAndInstallVSPD()
        {
            //首先检测是否安装VSBC7
            string hardwareId = "VSBC7";
            // devcon is chosen by the bitness of the operating system, not of this process.
            string devconPath = Environment.Is64BitOperatingSystem ?
                 AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\PhyDev\x64\devcon.exe" :
                 AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\PhyDev\x86\devcon.exe";
            Process p = new Process();
            // Output is redirected so the status text can be searched below, which requires
            // UseShellExecute to be false.
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = devconPath;
            p.StartInfo.Arguments = "status " + hardwareId;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                p.StartInfo.Verb = "runas";
            }
            try
            {
                p.Start();
                p.WaitForExit();
            }
            catch (Exception e)
            {
                MyUtils.SaveRecord("Check VSBC7 driver failed!err : " + e.Message);
                // If devcon cannot start, the driver is neither checked nor installed, and OnStart
                // still goes on to create the ports.
                return;
            }
            // The driver counts as present only when devcon's report contains "Driver is running",
            // so a driver that is installed but not running also leads to vsbsetup.
            if (!p.StandardOutput.ReadToEnd().Contains("Driver is running"))
            {
                string vsbsetupDir = "";
                if (Environment.Is64BitOperatingSystem)
                {
                    // The installer folder follows bitness and Windows major version: NT6 for
                    // version 6 and later, NT5 below, with an x64 suffix on 64-bit systems; for
                    // example, 64-bit Windows 10 uses vspd\NT6x64\.
                    vsbsetupDir = Environment.OSVersion.Version.Major >= 6 ? AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "..\\vspd\\NT6x64\\" :
                        AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "..\\vspd\\NT5x64\\";
                }
                else
                {
                    vsbsetupDir = Environment.OSVersion.Version.Major >= 6 ? AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "..\\vspd\\NT6\\" :
                        AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "..\\vspd\\NT5\\";
                }
                p.Close();
                p = new Process();
                p.StartInfo.WorkingDirectory = vsbsetupDir;
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    p.StartInfo.Verb = "runas";
                }
                p.StartInfo.FileName = vsbsetupDir + "vsbsetup.exe";
                try
                {
                    p.Start();
                    p.WaitForExit();
                    p.Close();
                }
                catch (Exception e)
                {
                    MyUtils.SaveRecord("Install VSBC7 driver failed!err : " + e.Message);
                }
            }
            else
            {
                p.Close();
                MyUtils.SaveRecord("Installed!");
            }
        }

        private void CreateVirtualPorts()
        {
            // Ports are created only when config.ini passes CheckIni, since the port names below
            // are read from it.
            if (!MyUtils.CheckIni())
            {
                MyUtils.SaveRecord("Failed to open sqliteDB vspd_pairs.");
                return;
            }
            try
            {
                string vspdCmdDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\vspd\vspdCmd\";
                Process p = new Process();
                if (Environment.Is64BitOperatingSystem)
                {
                    p.StartInfo.FileName = vspdCmdDir + "vspdCmd64.exe";
                }
                else
                {
                    p.StartInfo.FileName = vspdCmdDir + "vspdCmd.exe";
                }
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    p.StartInfo.Verb = "runas";
                }
                string serialPortInName = (string)MyUtils.SelectIni("CaptureAmount", "serialPortInName", typeof(string));
                string herSerialPortName = (string)MyUtils.SelectIni("CaptureAmount", "herSerialPortName", typeof(string));

                // For example, names COM3 and COM4 give the arguments createpair "COM3" "COM4".
                p.StartInfo.Arguments = "createpair " + QuoteArgument(serialPortInName) + " " + QuoteArgument(herSerialPortName);
                p.Start();
                p.WaitForExit();
                p.Close();
                // This record is written once the tool has exited; its exit code is not read.
                MyUtils.SaveRecord("success to create vspd_pairs " + serialPortInName + " and " + herSerialPortName);
            }
            catch (Exception e)
            {
                MyUtils.SaveRecord("Failed to create vspd_pairs. err:" + e);
            }
        }

        /// <summary>
        /// Wraps a value in double quotes after deleting any quotes inside it, so a name cannot end
        /// the quoted argument early; for example, COM"5 becomes "COM5", and null becomes an empty
        /// quoted argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        private void StartLHClient()
        {
            if (!needStartLHClient)
            {
                return;
            }
            // The client sits beside config.ini; it runs on its own, so the service does not wait
            // for it.
            Process p = new Process();
            p.StartInfo.FileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\..\LHClient.exe";
            if (Environment.OSVersion.Version.Major >= 6)
            {
                p.StartInfo.Verb = "runas";
            }
            try
            {
                p.Start();
            }
            catch (Exception e)
            {
                MyUtils.SaveRecord("Start LHClient failed!err : " + e.Message);
            }
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "LHService";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
