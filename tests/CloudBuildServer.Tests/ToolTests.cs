using System;
using System.IO;
using Global;
using Xunit;

namespace CloudBuildServer.Tests
{
    public class ToolTests
    {
        // The fail mails quote this text: the compiler's error lines, else the line that stopped
        // the build, as the fail log holds the whole build output followed by that line.
        [Theory]
        [InlineData("make all\na.c:3: error: x undeclared\nb.c:9:2: #error wrong IC\na.c:3: error: x undeclared\nmake: *** [a.o] Error 1",
            "a.c:3: error: x undeclared\nb.c:9:2: #error wrong IC")]
        [InlineData("Merge Hex\nMerge Tool Fail\n", "Merge Tool Fail")]
        [InlineData(null, "")]
        public void BuildErrorCodeFromFailLog(string strLog, string strExpected)
        {
            string strPath = Path.Combine(Path.GetTempPath(), "cbs-fail-" + Guid.NewGuid().ToString("N") + ".txt");
            if (strLog != null)
                File.WriteAllText(strPath, strLog);
            try
            {
                Assert.Equal(strExpected, Tool.vsGetBuildErrorCode(strPath));
            }
            finally
            {
                File.Delete(strPath);
            }
        }
    }
}
