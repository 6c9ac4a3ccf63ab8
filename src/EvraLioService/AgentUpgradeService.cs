/*
 * Runs one upgrade as a Windows service and then stops itself. OnStart launches a worker thread
 * that calls AgentUpdateEngine.RunUpgrade with the network-discovery tag. When that returns, the
 * worker starts a second thread that calls Stop, and OnStop waits for the worker to finish. An
 * exception in the worker is logged and ends the thread without the stop request, so the service
 * keeps running.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading ;
using System.Runtime.InteropServices;

namespace Fenberex.EvraLio.EvraLioService
{
    class AgentUpgradeService : ServiceBase
    {
        /// <summary>
        /// Created once in the constructor; a Thread can be started only once, so each service
        /// instance runs the upgrade a single time.
        /// </summary>
        protected Thread m_UpgradeThread;
        private IContainer components;

        public AgentUpgradeService()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();
            m_UpgradeThread = new Thread(Run);
        }

        protected override void OnStart(string[] args)
        {
            SimpleLoger.WriteToLog("The Working thread has been start");
            m_UpgradeThread.Start();
        }

        /// <summary>
        /// Join has no timeout, so a stop request waits until any running upgrade completes.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                if (m_UpgradeThread.IsAlive)
                {
                    SimpleLoger.WriteToLog("The Working thread still running");
                    m_UpgradeThread.Join();
                    SimpleLoger.WriteToLog("after kill the working thread");
                }

                else
                {
                    SimpleLoger.WriteToLog("The Working thread has been stop");
                }
            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Exception occurred System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
            }
        }

        protected void Run()
        {
            try
            {
                SimpleLoger.WriteToLog("Start Update agent from windows Service");
                AgentUpdateEngine AgentUpdateEng = new AgentUpdateEngine();
                AgentUpdateEng.RunUpgrade("UPDATE_FROM_NETWORK_DISCOVERY");
                SimpleLoger.WriteToLog("The Update agent from windows Service have been Completed");

                // Stop is issued from a separate thread because it runs OnStop, which joins
                // m_UpgradeThread; called from this thread, the thread would wait on itself.
                Thread StopServiceProcess = new Thread(StopService);
                StopServiceProcess.Start();
            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Exception occurred System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
            }
			
        }

		//kill the service 
        protected void StopService()
        {
            SimpleLoger.WriteToLog(string.Format("Start to stop Service {0}", ServiceName));
            Stop();
            SimpleLoger.WriteToLog("Send stop command to the service");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "UpgradeAgentService";
        }

        #endregion
    }
}
