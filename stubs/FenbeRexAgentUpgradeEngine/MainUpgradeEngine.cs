// Stand-in for the maker's upgrade engine (FenbeRexAgentUpgradeEngine.dll), which can't be had here.
// It only records the call that AgentUpdateEngine.InvokeUpgradeEngine makes, in UpgradeAgent.txt beside this DLL.
using System.IO;
using System.Reflection;

namespace FenbeRex.FenbeRexAgentUpgradeEngine
{
    public class MainUpgradeEngine
    {
        public void UpgradeAgent(MethodInfo a_ExtractFile, string a_UpgradeFrom)
        {
            string szLogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UpgradeAgent.txt");
            File.AppendAllText(szLogPath, string.Format("{0} {1}.{2}\n", a_UpgradeFrom, a_ExtractFile.DeclaringType.FullName, a_ExtractFile.Name));
        }
    }
}
