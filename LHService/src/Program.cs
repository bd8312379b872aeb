/*
 * Entry point that hands a single Service1 instance to the Windows service control manager.
 */
namespace LHService{
    using System.ServiceProcess;

    static class Program{
        static void Main(){
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]{
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
