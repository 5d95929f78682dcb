// Stand-in for RunTestStudioDLL's RunStudioTool, the launcher of the "TP Test Studio" program that
// runs the line-test check: starts the program with its arguments and waits for it to end, for at
// most the given number of minutes, after which it is stopped.
using System;
using System.Diagnostics;

namespace RunTestStudioDLL
{
    public class RunStudioTool
    {
        Process process;
        int inTimeOutMinutes;

        public void vfStartStudioTool(string strProgramPath, string strArguments, bool boShowWindow, int inTimeOutMinutes)
        {
            this.inTimeOutMinutes = inTimeOutMinutes;
            // Mono splits the argument string as a shell does (a backslash escapes): doubled, the
            // backslashes of Windows paths reach the program as Windows passes them.
            if (System.IO.Path.DirectorySeparatorChar == '/')
                strArguments = strArguments.Replace("\\", "\\\\");
            ProcessStartInfo psi = new ProcessStartInfo(strProgramPath, strArguments)
            {
                UseShellExecute = false,
                CreateNoWindow = !boShowWindow,
                WorkingDirectory = System.IO.Path.GetDirectoryName(strProgramPath)
            };
            process = Process.Start(psi);
        }

        public void vfWaitMyProcess()
        {
            if (process == null)
                return;
            if (!process.WaitForExit(inTimeOutMinutes * 60000))
                process.Kill();
            process.Dispose();
            process = null;
        }
    }
}
