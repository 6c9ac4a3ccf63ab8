/*
 * Checks, one case per test, how the exe handles a missing or empty setting, a proxy, a failed
 * download, zip folder layouts, an entry leading out of the update folder and a wrong engine
 * assembly. Each case uses its own EvraLioRun and then examines the log, the request list or the
 * folders. Zips are built in memory with EvraLioRun.Zip from small ASCII bodies made by Text.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Fenberex.EvraLio.Tests
{
    /// <summary>The rules and error paths that the jobs rest on, through the built EvraLio.exe.</summary>
    public class RuleTests
    {
        static byte[] Text(string a_szText)
        {
            return Encoding.ASCII.GetBytes(a_szText);
        }

        [Fact]
        public void RegistryKeyMissingOrServerURLEmptyFetchesNothing()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                // No values.xml exists yet, so the key itself cannot be opened.
                Assert.Contains("Error Can not Open Agent Registry value", oRun.Run());

                // The same run is reused: the key now opens but SubmitURL is empty, and neither
                // run sends any request.
                oRun.WriteRegistry("");
                Assert.Contains("Error Can not found Fenberex Server URL in registry", oRun.Run());
                Assert.Empty(oRun.m_aRequests);
            }
        }

        [Fact]
        public void DownloadGoesThroughTheProxyWithTheFullURL()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                // The submit host is never contacted; the proxy is this run's listener, so a
                // request line holding the absolute URL shows the download went through it.
                oRun.WriteRegistry("http://updates.example/agent/submit", "127.0.0.1", oRun.Port);
                oRun.m_aUpdateZip = EvraLioRun.Zip(new Dictionary<string, byte[]> { { "top.txt", Text("top") } });

                oRun.Run();

                Assert.Equal(new[] { "GET http://updates.example/agent/download/Update.zip HTTP/1.1" }, oRun.m_aRequests);
                Assert.Equal("top", File.ReadAllText(Path.Combine(oRun.m_szUpdatePath, "top.txt")));
            }
        }

        [Fact]
        public void DownloadAnswered404UnpacksAndStartsNothing()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                // m_aUpdateZip stays null, so the listener answers 404.
                oRun.WriteRegistry(oRun.SubmitURL);

                string szLog = oRun.Run();

                Assert.Contains("Error Download File Update.zip Failed", szLog);
                // The update folder is never created, so unpacking did not begin.
                Assert.False(Directory.Exists(oRun.m_szUpdatePath));
            }
        }

        [Fact]
        public void UnpackPutsEachFolderAndFileAtItsOwnPath()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                oRun.WriteRegistry(oRun.SubmitURL);
                // "a/" and "a/c/" are folder entries, and a/c has nothing but that entry;
                // "b/y.txt" has no folder entry, so b must be made from the file's path.
                oRun.m_aUpdateZip = EvraLioRun.Zip(new Dictionary<string, byte[]> {
                    { "a/", new byte[0] }, { "a/c/", new byte[0] }, { "a/x.txt", Text("x") }, { "b/y.txt", Text("y") }, { "top.txt", Text("top") } });

                oRun.Run();

                Assert.True(Directory.Exists(Path.Combine(oRun.m_szUpdatePath, "a", "c")));
                Assert.Equal("x", File.ReadAllText(Path.Combine(oRun.m_szUpdatePath, "a", "x.txt")));
                Assert.Equal("y", File.ReadAllText(Path.Combine(oRun.m_szUpdatePath, "b", "y.txt")));
                Assert.Equal("top", File.ReadAllText(Path.Combine(oRun.m_szUpdatePath, "top.txt")));
            }
        }

        [Fact]
        public void UnpackRefusesAnEntryOutsideTheUpdateFolder()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                oRun.WriteRegistry(oRun.SubmitURL);
                // "../" leads out of the update folder, so these entries would land in agent/out.
                oRun.m_aUpdateZip = EvraLioRun.Zip(new Dictionary<string, byte[]> { { "../out/", new byte[0] }, { "../out/evil.txt", Text("evil") } });

                string szLog = oRun.Run();

                Assert.Contains("The Extract of the file update.zip failed", szLog);
                // A failed unpack ends the run before any hand-over is tried.
                Assert.DoesNotContain("Execute the upgrade process failed", szLog);
                Assert.False(Directory.Exists(Path.Combine(oRun.m_szAgentPath, "out")));
            }
        }

        [Fact]
        public void HandOverToAnAssemblyWithoutTheEngineFails()
        {
            using (EvraLioRun oRun = new EvraLioRun())
            {
                // A real assembly is given the engine's file name, so the file is present yet the
                // hand-over still fails.
                File.Copy(Path.Combine(oRun.m_szAgentPath, "ICSharpCode.SharpZipLib.dll"), Path.Combine(oRun.m_szAgentPath, "FenbeRexAgentUpgradeEngine.dll"));

                Assert.Contains("The Invoke upgrade failed", oRun.Run());
            }
        }
    }
}
