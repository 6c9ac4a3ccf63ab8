/*
 * Drives an agent upgrade along one of two paths, chosen by RunUpgrade. If the upgrade engine
 * assembly is absent from the executable's folder, it reads the server address and proxy settings
 * from the registry into a DownloadLib. It then downloads Update.zip beside the executable,
 * extracts it into the update subfolder and launches the copy of this executable found there. If
 * the assembly is present, it loads it by reflection and hands it the zip extraction method and
 * the caller's upgrade-source tag. Each step logs and returns false instead of throwing, and the
 * steps share only m_szLocalPath and the configured DownloadLib.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Fenberex.EvraLio
{
    class AgentUpdateEngine
    {
        const string AGENT_UPGRADE_ENGINE_ASSEMBLY_NAME = "FenbeRexAgentUpgradeEngine.dll";
        const string UPDATE_PACKAGE_FILE_NAME = "Update.zip";
        const string AGENT_REGISTRY_PATH = @"SOFTWARE\Telvero\Agent";
        const string UPGRADE_SUBFOLDER_NAME = "update";

        /// <summary>
        /// Configured by ReadServerValuesFromRegistry, so DownloadUpdatePackageFile depends on that
        /// having run first; until then the server URL is unset.
        /// </summary>
        private DownloadLib m_oDownloadLib = null;
        /// <summary>
        /// Folder of the running executable; every file and folder this class uses is resolved
        /// against it, so a copy started from the update subfolder works inside that subfolder.
        /// </summary>
        protected string m_szLocalPath = null;

        public AgentUpdateEngine()
        {
            m_oDownloadLib = new DownloadLib();
            m_szLocalPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Returns false when the key or a non-empty SubmitURL is missing, or when any read throws,
        /// such as a ProxyPort value that is not a DWORD; every exit passes LExit so the key is
        /// closed.
        /// </summary>
        protected bool ReadServerValuesFromRegistry()
        {
            RegistryKey SubmitKey = null;
            bool bRes = true;
            string szServerURL = null;
            string szProxyServer = null;
            int iProxyPort = 0;
            int iLastIndex = 0;

            try
            {
                SubmitKey = Registry.LocalMachine.OpenSubKey(AGENT_REGISTRY_PATH);
                if (SubmitKey == null)
                {
                    SimpleLoger.WriteToLog("Error Can not Open Agent Registry value");
                    bRes = false;
                    goto LExit;
                }

                 szServerURL = (string)SubmitKey.GetValue("SubmitURL");
                if (szServerURL == null || szServerURL.Length == 0)
                {
                    SimpleLoger.WriteToLog("Error Can not found Fenberex Server URL in registry");
                    bRes = false;
                    goto LExit;
                }

                iLastIndex = szServerURL.LastIndexOf('/');
                szServerURL = szServerURL.Substring(0, iLastIndex + 1);

                /// Get Proxy server value

                szProxyServer = (string)SubmitKey.GetValue("ProxyServer");
                // A missing ProxyPort yields 0, which DownloadLib treats as no proxy.
                iProxyPort = (int)SubmitKey.GetValue("ProxyPort", DownloadLib.INVALID_PORT_NUMBER);

                m_oDownloadLib.ServerURL = szServerURL;
                m_oDownloadLib.ServerProxyURL = szProxyServer;
                m_oDownloadLib.ServerProxyPort = iProxyPort;
                SimpleLoger.WriteToLog(string.Format("ServerURL = {0} ServerProxyURL = {1}  ServerProxyPort = {2}",
                    szServerURL, szProxyServer, iProxyPort));
            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Exception Occurred System Error{0}, System Description {1}",
                    Marshal.GetLastWin32Error(), e.Message));
                bRes = false;
            }

        LExit:
            if (SubmitKey != null)
            {
                SubmitKey.Close();
            }

            return bRes;
        }

        protected bool DownloadUpdatePackageFile()
        {
            bool bRes = true;
            string szTargetFilePath = null;

            szTargetFilePath = Path.Combine(m_szLocalPath, UPDATE_PACKAGE_FILE_NAME);
            if (!m_oDownloadLib.DowndFile(UPDATE_PACKAGE_FILE_NAME, szTargetFilePath))
            {
                SimpleLoger.WriteToLog(string.Format("Error Download File {0} Failed", UPDATE_PACKAGE_FILE_NAME));
                bRes = false;
                goto LExit;
            }

        LExit:

            return bRes;
        }

        /// <summary>
        /// Creates the update subfolder if needed and extracts Update.zip into it; ZipLib returns
        /// false when an entry would land outside that folder, and exceptions such as a missing
        /// package are logged and reported as false.
        /// </summary>
        protected bool ExtractUpdaeZipFile()
        {
            bool bRes = true;
            string szUpdateDesingationPath = null;
            string szUpdatePackageFilePath = null;

            try
            {
                szUpdateDesingationPath = Path.Combine(m_szLocalPath, UPGRADE_SUBFOLDER_NAME);
                szUpdatePackageFilePath = Path.Combine(m_szLocalPath, UPDATE_PACKAGE_FILE_NAME);

                if (!Directory.Exists(szUpdateDesingationPath))
                {
                    Directory.CreateDirectory(szUpdateDesingationPath);
                }

                if (!ZipLib.ExtractFile(szUpdatePackageFilePath, szUpdateDesingationPath))
                {
                    SimpleLoger.WriteToLog(string.Format("The Extract of the file {0} to  {1} file failed", szUpdatePackageFilePath, szUpdateDesingationPath));
                    bRes = false;
                    goto LExit;
                }

            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Exception: Occurred errCode {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                bRes = false;
            }

        LExit:

            return bRes;
        }

        /// <summary>
        /// Starts the executable of the same file name inside the update subfolder with no
        /// arguments, so Program.Main there takes its no-argument branch and runs its own
        /// RunUpgrade with the update folder as its base. The process handle is released at once
        /// without waiting, so true means only that the start succeeded.
        /// </summary>
        protected bool ExecuteUpgradeProcess()
        {
            bool bRes = true;
            string szUpgradeAgent = null;

            try
            {
                szUpgradeAgent = Path.Combine(Path.Combine(m_szLocalPath, UPGRADE_SUBFOLDER_NAME),
                    Path.GetFileName(Assembly.GetExecutingAssembly().Location));

                System.Diagnostics.ProcessStartInfo startInfo =
                            new System.Diagnostics.ProcessStartInfo(szUpgradeAgent);

                startInfo.CreateNoWindow = true;

                System.Diagnostics.Process upgradeProc =
                            System.Diagnostics.Process.Start(startInfo);
                if (upgradeProc != null)
                {
                    upgradeProc.Dispose();
                }
            }
            catch(Exception e) 
            {
                SimpleLoger.WriteToLog(string.Format("Exception: Occurred errCode {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                bRes = false;
            }

            return bRes;
        }
            
        /// <summary>
        /// Runs the four steps in order and stops at the first failure, because each needs the
        /// previous one's output: server settings, then the zip file, then the extracted folder.
        /// </summary>
        protected bool PrepareEnvironmentalForUpgrade()
        {
            bool bRes = true;

            if (!ReadServerValuesFromRegistry())
            {
                SimpleLoger.WriteToLog("Read Server Values from registry failed");
                bRes = false;
                goto LExit;
            }
            if (!DownloadUpdatePackageFile())
            {
                SimpleLoger.WriteToLog("Download the update.zip file failed");
                bRes = false;
                goto LExit;
            }

            if (!ExtractUpdaeZipFile())
            {
                SimpleLoger.WriteToLog("The Extract of the file update.zip failed");
                bRes = false;
                goto LExit;
            }

            if (!ExecuteUpgradeProcess())
            {
                SimpleLoger.WriteToLog("Execute the upgrade process failed");
                bRes = false;
                goto LExit;
            }


        LExit:
            return bRes;
        }

        /// <summary>
        /// Loads the engine assembly from m_szLocalPath, creates MainUpgradeEngine and calls its
        /// UpgradeAgent with ZipLib.ExtractFile as a MethodInfo plus a_UpgradeFrom. A missing type
        /// or method shows up here as an exception and yields false. An exception thrown inside
        /// UpgradeAgent arrives wrapped by reflection, so the logged message is the wrapper's, and
        /// UpgradeAgent's return value is not examined.
        /// </summary>
        protected bool InvokeUpgradeEngine(string a_UpgradeFrom)
        {
            Object oAgentInstaller = null;
            Type oAgentInstallerType = null;
            MethodInfo oMethodExtractInfo = null;
            bool bRes = true;

            try
            {
                Assembly asm = Assembly.LoadFile(Path.Combine(m_szLocalPath, AGENT_UPGRADE_ENGINE_ASSEMBLY_NAME));
                oAgentInstallerType = asm.GetType("FenbeRex.FenbeRexAgentUpgradeEngine.MainUpgradeEngine");
                oAgentInstaller = asm.CreateInstance("FenbeRex.FenbeRexAgentUpgradeEngine.MainUpgradeEngine");

                oMethodExtractInfo = typeof(ZipLib).GetMethod("ExtractFile");
                oAgentInstallerType.GetMethod("UpgradeAgent").Invoke(oAgentInstaller, new object[] { oMethodExtractInfo, a_UpgradeFrom });
            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Exception: Occurred errCode {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// The only test is whether the engine assembly file exists; its version is not read.
        /// </summary>
        protected bool IsNewAgentVersionExists()
        {
            string szNewAgentName = Path.Combine(m_szLocalPath, AGENT_UPGRADE_ENGINE_ASSEMBLY_NAME);
            bool bRes = false;

            if (File.Exists(szNewAgentName))
            {
                bRes = true;
            }

            return bRes;
        }

        /// <summary>
        /// a_UpgradeFrom is used only on the engine path; the download path launches a new process
        /// that supplies its own tag.
        /// </summary>
        public void RunUpgrade(string a_UpgradeFrom)
        {
            if (!IsNewAgentVersionExists())
            {
                SimpleLoger.WriteToLog("Upgrade The old agent Version <=8.5,need to download the update.zip file");
                if (!PrepareEnvironmentalForUpgrade())
                {
                    SimpleLoger.WriteToLog("The preparations for upgrade the agent failed");
                    return;
                }
            }
            else
            {
                SimpleLoger.WriteToLog("Start the  agent upgrade the process");
                if (!InvokeUpgradeEngine(a_UpgradeFrom))
                {
                    SimpleLoger.WriteToLog("The Invoke upgrade failed");
                }
            }
        }
    }
}
