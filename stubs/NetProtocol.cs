// Stand-in for CenterControlDll's NetProtocol, the link to the center control host that hands out
// work (neither that host nor its library is available). It keeps the shared work-error flag that
// the Cloud Build Server raises and clears. There is no center control host here, so a connect
// request is reported as connected at once, from a background thread as a network callback would.
using System.Collections.Generic;
using System.Threading;

namespace CenterControlDll
{
    public class NetProtocol
    {
        public delegate void TCPConnectedTCallBack();

        /// <summary>Set when a job failed (mail, SVN, checkout); cleared by the operator.</summary>
        public static bool boWorkError;

        public event TCPConnectedTCallBack vfTCPConnectedTCallBack;

        public NetProtocol(bool boReconnect)
        {
        }

        public void vfTCPConnect(List<string> lsIP, string strProcessId, string strProcessName, string strInfo)
        {
            new Thread(() =>
            {
                // The caller attaches its callback right after this call returns.
                Thread.Sleep(100);
                vfTCPConnectedTCallBack?.Invoke();
            }) { IsBackground = true }.Start();
        }
    }
}
