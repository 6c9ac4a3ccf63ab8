/*
 * Drives through EvraLioRun each way the exe is started: a plain run that fetches and unpacks an
 * update, a plain run that hands over to the engine beside it, and a run under mono-service. Each
 * test checks the hand-over by reading UpgradeAgent.txt. The engine writes there the upgrade
 * source it was given and the full name of the extract method passed to it, and the folder the
 * file lands in shows which copy of the engine ran.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Fenberex.EvraLio.Tests
{
    /// <summary>One test for each job of EvraLio, run as its users start it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Matches the "DeclaringType.FullName.Name" form that the engine writes for the MethodInfo
        /// it receives.
        /// </summary>
        const string EXTRACT_METHOD = "Fenberex.EvraLio.ZipLib.ExtractFile";

        [Fact]
        public void RegularUpgradeDownloadsUnpacksAndStartsTheNewCopy()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                oRun.WriteRegistry(oRun.SubmitURL);
                // The package is the whole agent folder plus the engine, so the unpacked update
                // folder holds a full copy.
                Dictionary<string, byte[]> aPackage = Directory.GetFiles(oRun.m_szAgentPath).ToDictionary(Path.GetFileName, File.ReadAllBytes);
                aPackage.Add(Path.GetFileName(EvraLioRun.ENGINE_PATH), File.ReadAllBytes(EvraLioRun.ENGINE_PATH));
                oRun.m_aUpdateZip = EvraLioRun.Zip(aPackage);

                string szLog = oRun.Run();

                // For a SubmitURL of .../agent/submit, the exe logs the base .../agent/; the
                // trailing space marks the end of the value.
                Assert.Contains(string.Format("ServerURL = http://127.0.0.1:{0}/agent/ ", oRun.Port), szLog);
                Assert.Equal(new[] { "GET /agent/download/Update.zip HTTP/1.1" }, oRun.m_aRequests);
                // The update folder must hold exactly the packed files; UpgradeAgent.txt is
                // excluded because the engine writes it there.
                Assert.Equal(aPackage.Keys.OrderBy(sz => sz), Directory.GetFiles(oRun.m_szUpdatePath).Select(Path.GetFileName).Where(sz => sz != "UpgradeAgent.txt").OrderBy(sz => sz));
                // The line appears in the update folder, beside the unpacked engine, so that copy
                // ran; waiting for the newline covers a write that lands after Run returns.
                Assert.Equal("UPDATE_AGENT_REGULAR " + EXTRACT_METHOD + "\n",
                    EvraLioRun.WaitForFile(Path.Combine(oRun.m_szUpdatePath, "UpgradeAgent.txt"), "\n"));
            }
        }

        [Fact]
        public void HandOverToTheUpgradeEngineBesideTheExe()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                // No registry values are written here, yet the exe still hands over to the engine
                // placed beside it.
                File.Copy(EvraLioRun.ENGINE_PATH, Path.Combine(oRun.m_szAgentPath, "FenbeRexAgentUpgradeEngine.dll"));

                Assert.Contains("Start the  agent upgrade the process", oRun.Run());
                Assert.Equal("UPDATE_AGENT_REGULAR " + EXTRACT_METHOD + "\n", File.ReadAllText(Path.Combine(oRun.m_szAgentPath, "UpgradeAgent.txt")));
            }
        }

        [Fact]
        public void ServiceRunsTheUpgradeAndStopsItself()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                File.Copy(EvraLioRun.ENGINE_PATH, Path.Combine(oRun.m_szAgentPath, "FenbeRexAgentUpgradeEngine.dll"));
                string szLockPath = Path.Combine(oRun.m_szRoot, "EvraLio.lock");

                using (Process oService = oRun.Start("mono-service", "--no-daemon -l:" + szLockPath + " EvraLio.exe /UpgradeService"))
                {
                    EvraLioRun.WaitForFile(oRun.LogPath, "Send stop command to the service");
                    // Once the service has logged its stop request, it is killed through the
                    // process id read from the lock file named by -l.
                    Process.GetProcessById(int.Parse(File.ReadAllText(szLockPath).Trim())).Kill();
                    oService.WaitForExit(10000);
                }

                string szLog = oRun.Log();
                int iStarted = szLog.IndexOf("The Working thread has been start");
                int iStopping = szLog.IndexOf("Start to stop Service UpgradeAgentService");
                // IndexOf gives -1 for a missing line, so this holds only if all three lines
                // appear in this order: worker started, stop begun, stop command sent. The log is
                // passed as the failure message.
                Assert.True(0 <= iStarted && iStarted < iStopping && iStopping < szLog.IndexOf("Send stop command to the service"), szLog);
                Assert.Equal("UPDATE_FROM_NETWORK_DISCOVERY " + EXTRACT_METHOD + "\n", File.ReadAllText(Path.Combine(oRun.m_szAgentPath, "UpgradeAgent.txt")));
            }
        }
    }
}
