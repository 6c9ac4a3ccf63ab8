/*
 * Appends timestamped lines to EvraLio.txt in a logs folder beside the executable and creates the
 * folder on demand, recomputing the path on each call.
 */
using System;
using System.IO;
using System.Reflection;

namespace Fenberex.EvraLio
{
    class SimpleLoger
    {
        public SimpleLoger()
        {
        }

        /// <summary>
        /// Each line starts with local time as day/month/year hour:minute:second:millisecond and
        /// ends with CRLF. Any exception is swallowed, so logging never makes a caller fail, and a
        /// lost line leaves no trace.
        /// </summary>
        public static void WriteToLog(string a_szLogLine)
        {
            try
            {
                string szLogPathFile = null;
                string szLogPathStr = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs");
                
                if (!Directory.Exists(szLogPathStr))
                {
                    Directory.CreateDirectory(szLogPathStr);
                }
            
                szLogPathFile = Path.Combine(szLogPathStr, "EvraLio.txt");
                DateTime dt = DateTime.Now;
                string str = string.Format("<{0:00}/{1:00}/{2:0000} {3:00}:{4:00}:{5:00}:{6:000}> {7} \r\n", dt.Day, dt.Month, dt.Year, dt.Hour, dt.Minute, dt.Second, dt.Millisecond, a_szLogLine);
                File.AppendAllText(szLogPathFile, str);
            }
            catch (Exception )
            {
            }
        }

    }
}
