/*
 * Sets up one separate run of the agent exe for each test. The constructor copies the exe and the
 * assemblies beside it into a fresh temp folder and starts a one-thread HTTP listener on a free
 * loopback port, and Dispose stops the listener and deletes the folder. A test writes registry
 * values with WriteRegistry, may put a package built by Zip into m_aUpdateZip, then calls Run or
 * Start. Serve records each request line and answers only the update download, so tests can check
 * what was asked for as well as what the exe logged or left on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Fenberex.EvraLio.Tests
{
    /// <summary>
    /// The built EvraLio.exe in a folder of its own, run under mono as its users run it, with Mono's registry
    /// in a folder of its own and an update server (or proxy) on 127.0.0.1 that serves m_aUpdateZip.
    /// </summary>
    public class EvraLioRun : IDisposable
    {
        /// <summary>
        /// Tests copy this assembly beside the exe or pack it into the update zip; its UpgradeAgent
        /// method appends a line to UpgradeAgent.txt beside its own location.
        /// </summary>
        public static readonly string ENGINE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenbeRexAgentUpgradeEngine.dll");

        /// <summary>
        /// Everything the run writes, registry included, lives under this GUID-named root, so one
        /// recursive delete in Dispose removes it.
        /// </summary>
        public readonly string m_szRoot = Path.Combine(Path.GetTempPath(), "EvraLio-" + Guid.NewGuid().ToString("N"));
        public readonly string m_szAgentPath;
        public readonly string m_szUpdatePath;
        public readonly List<string> m_aRequests = new List<string>();
        public byte[] m_aUpdateZip = null;
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads the one actually bound, which is
        /// known only once Start has run.
        /// </summary>
        private readonly TcpListener m_oListener = new TcpListener(IPAddress.Loopback, 0);

        public EvraLioRun()
        {
            m_szAgentPath = Path.Combine(m_szRoot, "agent");
            m_szUpdatePath = Path.Combine(m_szAgentPath, "update");
            Directory.CreateDirectory(m_szAgentPath);
            foreach (string szFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                string szName = Path.GetFileName(szFile);
                // The "EvraLio.exe" prefix also takes files named after the exe, such as its
                // config.
                if (szName.StartsWith("EvraLio.exe") || szName.StartsWith("ICSharpCode.") || szName.StartsWith("System."))
                {
                    File.Copy(szFile, Path.Combine(m_szAgentPath, szName));
                }
            }

            // The listener is bound before a test can read Port or SubmitURL, so a URL written to
            // the registry always names a live port.
            m_oListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_oListener.LocalEndpoint).Port; }
        }

        /// <summary>SubmitURL on the server of this run.</summary>
        public string SubmitURL
        {
            get { return string.Format("http://127.0.0.1:{0}/agent/submit", Port); }
        }

        /// <summary>Without a proxy server, neither ProxyServer nor ProxyPort is set, as on an agent that has none.</summary>
        public void WriteRegistry(string a_szSubmitURL, string a_szProxyServer = null, int a_iProxyPort = 0)
        {
            string szKeyPath = Path.Combine(m_szRoot, "registry", "LocalMachine", "software", "telvero", "agent");
            string szProxy = a_szProxyServer == null ? "" : string.Format(
                "<value name=\"ProxyServer\" type=\"string\">{0}</value>\n<value name=\"ProxyPort\" type=\"int\">{1}</value>\n", a_szProxyServer, a_iProxyPort);
            Directory.CreateDirectory(szKeyPath);
            File.WriteAllText(Path.Combine(szKeyPath, "values.xml"), string.Format(
                "<values>\n<value name=\"SubmitURL\" type=\"string\">{0}</value>\n{1}</values>\n", a_szSubmitURL, szProxy));
        }

        /// <summary>A name ending in '/' is a folder entry, as zip -r stores it.</summary>
        public static byte[] Zip(IDictionary<string, byte[]> a_Entries)
        {
            // The archive is disposed before ToArray, so its central directory is already written;
            // ToArray still works on the MemoryStream after that dispose closes it.
            MemoryStream oMemory = new MemoryStream();
            using (ZipArchive oZip = new ZipArchive(oMemory, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> oEntry in a_Entries)
                {
                    using (Stream oStream = oZip.CreateEntry(oEntry.Key).Open())
                    {
                        oStream.Write(oEntry.Value, 0, oEntry.Value.Length);
                    }
                }
            }
            return oMemory.ToArray();
        }

        public Process Start(string a_szFileName, string a_szArguments)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo(a_szFileName, a_szArguments);
            // Shell execute must be off for EnvironmentVariables to take effect.
            oInfo.UseShellExecute = false;
            oInfo.WorkingDirectory = m_szAgentPath;
            oInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // MONO_REGISTRY_PATH points Mono's registry at this run's root, so the exe reads the
            // values.xml files that WriteRegistry made.
            oInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_szRoot, "registry");
            return Process.Start(oInfo);
        }

        /// <summary>Runs mono EvraLio.exe with no arguments to its end and returns the log.</summary>
        public string Run()
        {
            using (Process oProcess = Start("mono", "EvraLio.exe"))
            {
                // A run that has not ended within 60 seconds fails here instead of hanging the
                // test.
                Assert.True(oProcess.WaitForExit(60000));
            }
            return Log();
        }

        public string LogPath
        {
            get { return Path.Combine(m_szAgentPath, "logs", "EvraLio.txt"); }
        }

        public string Log()
        {
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        /// <summary>Waits at most a minute for the file and returns what it holds, or "".</summary>
        public static string WaitForFile(string a_szPath, string a_szText)
        {
            // 600 tries of 100 ms give the one-minute limit; the text check waits for a given
            // line, not merely for the file to appear.
            for (int i = 0; i < 600; i++)
            {
                if (File.Exists(a_szPath) && File.ReadAllText(a_szPath).Contains(a_szText))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            // Reading again after a timeout returns whatever is there, so the caller's assertion
            // can show it.
            return File.Exists(a_szPath) ? File.ReadAllText(a_szPath) : "";
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient oClient = null;
                try
                {
                    // Dispose stops the listener, which makes this accept throw and ends the
                    // thread.
                    oClient = m_oListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                using (oClient)
                using (NetworkStream oStream = oClient.GetStream())
                {
                    StreamReader oReader = new StreamReader(oStream, Encoding.ASCII);
                    string szRequestLine = oReader.ReadLine();
                    // Header lines are dropped up to the blank line; a null at end of stream also
                    // ends the loop.
                    while (!string.IsNullOrEmpty(oReader.ReadLine()))
                    {
                    }
                    lock (m_aRequests)
                    {
                        m_aRequests.Add(szRequestLine);
                    }

                    byte[] aBody = szRequestLine.Split(' ')[1].EndsWith("/agent/download/Update.zip") ? m_aUpdateZip : null;
                    // An exact Content-Length with Connection: close tells the client where the
                    // body ends.
                    byte[] aHead = Encoding.ASCII.GetBytes(aBody == null ?
                        "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n" :
                        string.Format("HTTP/1.1 200 OK\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n", aBody.Length));
                    oStream.Write(aHead, 0, aHead.Length);
                    if (aBody != null)
                    {
                        oStream.Write(aBody, 0, aBody.Length);
                    }
                }
            }
        }

        public void Dispose()
        {
            m_oListener.Stop();
            try
            {
                // A failed delete is swallowed, so cleanup never fails a test.
                Directory.Delete(m_szRoot, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
