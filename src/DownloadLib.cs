/*
 * Downloads a named file from a server folder over HTTP or HTTPS. The caller sets the base URL and
 * optional proxy through write-only properties, then calls DowndFile. DowndFile builds the URL,
 * applies the proxy, installs a certificate check and the allowed protocols on the process-wide
 * ServicePointManager, and saves the response to a local path. Failures are logged and returned as
 * false.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace Fenberex.EvraLio
{
    /// <summary>
    /// SetSecurityProtocol casts OR-ed members to SecurityProtocolType, so each value must equal
    /// the matching flag of that type.
    /// </summary>
    public enum FenbeRexSecurityProtocolType
    {
        /// <summary>SSL 3.0.</summary>
        Ssl3 = 48,
        /// <summary>TLS 1.0.</summary>
        Tls = 192,
        /// <summary>TLS 1.1.</summary>
        Tls11 = 768,
        /// <summary>TLS 1.2.</summary>
        Tls12 = 3072,
    }

	class DownloadLib
    {
        /// <summary>
        /// These two values bound the proxy ports DowndFile accepts, and both ends are themselves
        /// rejected.
        /// </summary>
        public const int INVALID_PORT_NUMBER = 0;
        public const int INVALID_MAX_PORT_NUMBER = 65535;

        protected string m_ServerURL ;
        protected string m_ServerProxyURL;
        protected int m_iServerProxyPort;

        public DownloadLib()
        {

        }

        public string ServerURL
        {
            set { m_ServerURL = value; }
        }

        public string ServerProxyURL
        {
            set { m_ServerProxyURL = value; }
        }

        public int ServerProxyPort
        {
            set { m_iServerProxyPort = value; }
        }

        public bool DowndFile(string a_szFileName, string a_szTargetFilePath)
        {
            bool bSuccess = true;
            WebClient webClient = null;
            string szServerURL = null;
            
            try
            {
                szServerURL = m_ServerURL;
                if (szServerURL[szServerURL.Length - 1] != '/')
                {
                    szServerURL += '/' ;
                }

                szServerURL += string.Format("download/{0}", a_szFileName);
                using (webClient = new WebClient())
                {
                    // A proxy is used only with a non-empty address and a port from 1 to 65534,
                    // e.g. port 8080 applies, while the registry default 0 leaves the WebClient's
                    // default proxy in place.
                    if (!string.IsNullOrEmpty(m_ServerProxyURL) &&
                        m_iServerProxyPort > INVALID_PORT_NUMBER && m_iServerProxyPort < INVALID_MAX_PORT_NUMBER)
                    {
                        WebProxy webProxy = new WebProxy(m_ServerProxyURL, m_iServerProxyPort);
                        webProxy.BypassProxyOnLocal = true;
                        webClient.Proxy = webProxy;
                    }

                    // Both settings are static on ServicePointManager, so they also govern every
                    // later HTTPS connection made in this process.
                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                    SetSecurityProtocol();

                    // Sends the process account's Windows credentials when the server asks for
                    // authentication.
                    webClient.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    webClient.DownloadFile(szServerURL, a_szTargetFilePath);
                }
            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Exception: Occurred errCode {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                bSuccess = false ;
            }

            return bSuccess;
        }

        /// <summary>
        /// Accepts a server certificate only when chain, name and availability checks all passed.
        /// </summary>
        protected bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Runtimes reporting major version 4 or higher get all four flags (48|192|768|3072 =
        /// 4080); older ones get SSL 3 and TLS 1.0 only (48|192 = 240). If the assignment throws,
        /// the error is logged and the previous setting stays.
        /// </summary>
        protected void SetSecurityProtocol()
        {
            uint ulSecurityProtocol = 0;
            try
            {
                if (Environment.Version.Major >= 4)
                {
                    SimpleLoger.WriteToLog(string.Format("The .Net framework {0} Supports encryption Protocols: TLS 1.0, TLS 1.1, TLS 1.2, SSL 3", Environment.Version));
                    ulSecurityProtocol = (uint)FenbeRexSecurityProtocolType.Ssl3 | (uint)FenbeRexSecurityProtocolType.Tls | (uint)FenbeRexSecurityProtocolType.Tls11 | (uint)FenbeRexSecurityProtocolType.Tls12;
                }
                else
                {
                    SimpleLoger.WriteToLog(string.Format("The .Net framework {0} Supports encryption Protocols: TLS 1.0 , SSL 3", Environment.Version));
                    ulSecurityProtocol = (uint)FenbeRexSecurityProtocolType.Ssl3 | (uint)FenbeRexSecurityProtocolType.Tls;
                }
                
                System.Net.ServicePointManager.SecurityProtocol = (SecurityProtocolType)ulSecurityProtocol;
            }
            catch (Exception e)
            {
                SimpleLoger.WriteToLog(string.Format("Error:  Exception Occurred, System error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
            }
        }
    }
}
