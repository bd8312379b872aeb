/*
 * Registers LHService to start automatically under the LocalSystem account; the .NET installer
 * tools find this class through RunInstaller(true). After the install commits, it runs sc.exe
 * twice, first to make the service restart on failure and then to start it. Both sc calls only log
 * a nonzero exit code, so a failure there leaves the install in place.
 */
namespace LHService
{
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            // Committed is raised after the install succeeds, when the service already exists
            // under its name, so sc can find it.
            serviceInstaller1.Committed += new InstallEventHandler(ServiceInstall1_Committed);
        }

        private void ServiceInstall1_Committed(object sender, InstallEventArgs e)
        {
            // Recovery is set before the start, so a crash during that first run is already
            // covered by the restart action.
            SetRecoveryOptions(serviceInstaller1.ServiceName);
            StartService(serviceInstaller1.ServiceName);
        }

        /// <summary>
        /// Configures the service after install. Sets the restart on failure.
        /// </summary>
        private static void SetRecoveryOptions(string serviceName)
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // sc needs the space after each "="; reset= 9 clears the failure count after 9
                // seconds without failures, and restart/60000 restarts the service 60000 ms, one
                // minute, after a failure.
                startInfo.Arguments = string.Format("failure \"{0}\" reset= 9 actions= restart/60000", serviceName);

                process.Start();
                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
                MyUtils.SaveRecord("Failed set recovery options. exitCode=" + exitCode);
        }

        private static void StartService(string serviceName)
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Arguments = string.Format("start \"{0}\"", serviceName);

                process.Start();

                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
                MyUtils.SaveRecord("Failed to start " + serviceName + " after install. exitCode=" + exitCode);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "LHService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
