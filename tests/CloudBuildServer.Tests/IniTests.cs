using System;
using System.IO;
using System.Text;
using Global;
using Xunit;

namespace CloudBuildServer.Tests
{
    // Global.Tool's INI handling, which the server's settings, task backups and tables rest on.
    public class IniTests : IDisposable
    {
        readonly string strDir = Path.Combine(Path.GetTempPath(), "cbs-ini-" + Guid.NewGuid().ToString("N"));
        readonly string strIni;

        public IniTests()
        {
            Directory.CreateDirectory(strDir);
            strIni = Path.Combine(strDir, "Setting.ini");
        }

        public void Dispose()
        {
            Directory.Delete(strDir, true);
        }

        [Fact]
        public void ValuesFollowTheWindowsRules()
        {
            File.WriteAllText(strIni, "; comment\r\n[NetSet]\r\n IPPort = 9987 \r\nName=\"A B\"\r\nCount=12ab\r\n[Other]\r\nIPPort=1\r\n");

            Assert.Equal("9987", Tool.IniReadValue("netset", "ipport", "0", 64, strIni));
            Assert.Equal("A B", Tool.IniReadValue("NetSet", "Name", "", 64, strIni));
            Assert.Equal("99", Tool.IniReadValue("NetSet", "IPPort", "", 3, strIni));
            Assert.Equal("", Tool.IniReadValue("NetSet", "Missing", " ", 64, strIni));
            Assert.Equal("dflt", Tool.IniReadValue("NoSection", "IPPort", "dflt", 64, strIni));
            Assert.Equal("dflt", Tool.IniReadValue("NetSet", "IPPort", "dflt", 64, Path.Combine(strDir, "none.ini")));
            Assert.Equal(12, Tool.IniReadValue("NetSet", "Count", 5, 64, strIni));
            Assert.Equal(0, Tool.IniReadValue("NetSet", "Name", 5, 64, strIni));
            Assert.Equal(5, Tool.IniReadValue("NetSet", "Missing", 5, 64, strIni));
        }

        [Fact]
        public void WritesReplaceInPlaceAndAddToTheirSection()
        {
            File.WriteAllText(strIni, "[A]\r\n;keep\r\nk1=1\r\n\r\n[B]\r\nk1=b\r\n");

            Tool.IniWriteValue("a", "k1", "2", strIni);
            Tool.IniWriteValue("A", "k2", "3", strIni);
            Tool.IniWriteValue("C", "k", "c", strIni);
            Tool.IniWriteValue("New", "x", "y", Path.Combine(strDir, "new.ini"));

            Assert.Equal("[A]\r\n;keep\r\nk1=2\r\nk2=3\r\n\r\n[B]\r\nk1=b\r\n[C]\r\nk=c\r\n", File.ReadAllText(strIni));
            Assert.Equal("y", Tool.IniReadValue("new", "X", "", 64, Path.Combine(strDir, "new.ini")));
        }

        [Fact]
        public void SectionsKeysAndRawLines()
        {
            File.WriteAllText(strIni, "[FileInfo]\r\na.csv\r\n; not this\r\nB=2\r\n[UploadFiles]\r\nGIP_1=g.xlsx\r\n[fileinfo]\r\nc.csv\r\n");

            Assert.Equal(new[] { "FileInfo", "UploadFiles" }, Tool.GetAllSectionNames(strIni));
            Assert.Equal(new[] { "a.csv", "B" }, Tool.GetINI_SectionAllKeys("fileinfo", strIni, Encoding.UTF8));
            Assert.Equal(new[] { "a.csv", "B=2" }, Tool.GetINISection("FileInfo", strIni));
            Assert.Empty(Tool.GetINISection("Mail", strIni));
            Assert.Empty(Tool.GetAllSectionNames(Path.Combine(strDir, "none.ini")));
        }

        [Fact]
        public void DeletingKeysAndSections()
        {
            File.WriteAllText(strIni, "[dicCheckSame]\r\nsvn://a=1\r\nsvn://b=2\r\n[Keep]\r\nk=v\r\n");

            Tool.IniWriteValue("dicCheckSame", "svn://a", null, strIni);
            Assert.Equal(new[] { "svn://b" }, Tool.GetINI_SectionAllKeys("dicCheckSame", strIni, Encoding.UTF8));

            Tool.SetINISection("DICCHECKSAME", null, strIni);
            Assert.Equal("[Keep]\r\nk=v\r\n", File.ReadAllText(strIni));
            Assert.Equal("gone", Tool.IniReadValue("dicCheckSame", "svn://b", "gone", 64, strIni));
        }

        [Fact]
        public void UnicodeFilesStayUnicode()
        {
            File.WriteAllText(strIni, "[Member]\r\nA01=王小明\r\n", Encoding.Unicode);

            Tool.IniWriteValue("Member", "B02", "李四", strIni);

            Assert.Equal("王小明", Tool.IniReadValue("Member", "a01", "Null", 1024, strIni));
            Assert.Equal("[Member]\r\nA01=王小明\r\nB02=李四\r\n", File.ReadAllText(strIni, Encoding.Unicode));
            byte[] aby = File.ReadAllBytes(strIni);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { aby[0], aby[1] });
        }
    }
}
