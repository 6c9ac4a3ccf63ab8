/*
 * Picks the run mode from the command line. No arguments runs one regular upgrade in this process,
 * and a first argument of exactly /UpgradeService hosts AgentUpgradeService under the service
 * control manager. Any other first argument does nothing.
 */
using System;
using System.ServiceProcess;
using Fenberex.EvraLio.EvraLioService;

namespace Fenberex.EvraLio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String [] a_Args)
        {
            if (a_Args.Length == 0)
            {
                AgentUpdateEngine AgentUpdateEng = new AgentUpdateEngine();
                AgentUpdateEng.RunUpgrade("UPDATE_AGENT_REGULAR");
            }
            else
            {
                if (a_Args[0] == "/UpgradeService")
                {
                    AgentUpgradeService AgentUpgradeServ = new AgentUpgradeService();
                    ServiceBase.Run(new ServiceBase[]{AgentUpgradeServ});
                }
            }
        }
    }
}
