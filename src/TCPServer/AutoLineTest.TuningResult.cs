/*
 * Sends a line tuning result to an endpoint as a fixed message, through the main form's sender.
 */
using System;

namespace TCPServer{
    partial class AutoLineTest
    {
        void vfSendLineTuningResult(bool boResult, String strEndPoint)
        {
            String strSendMessage = "IXBENIX,100,00,END";
            // The third field becomes 01 only on success; otherwise 00 is sent.
            if (boResult)
            {
                strSendMessage = "IXBENIX,100,01,END";
            }
            mainFm.vfSendMessage(strEndPoint, strSendMessage);
        }
    }

}
