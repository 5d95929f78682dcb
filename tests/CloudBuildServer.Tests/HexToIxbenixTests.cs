using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX;
using Xunit;

namespace CloudBuildServer.Tests
{
    // The .hex -> .ixbenix conversion the build flows run after every firmware build.
    public class HexToIxbenixTests : IDisposable
    {
        /// <summary>
        /// The version "0x8F.0x45.0x01" and chip "9881H" in this name come back in the header
        /// fields.
        /// </summary>
        const string HEX_NAME = "PRJ_9881H_V0x8F.0x45.0x01_AP_0x01_MP_20260101";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, removed in
        /// Dispose.
        /// </summary>
        readonly string strDir = Path.Combine(Path.GetTempPath(), "cbs-hex-" + Guid.NewGuid().ToString("N"));

        public HexToIxbenixTests()
        {
            Directory.CreateDirectory(strDir);
        }

        public void Dispose()
        {
            Directory.Delete(strDir, true);
        }

        string vsWriteHex(params string[] astrRecords)
        {
            string strPath = Path.Combine(strDir, HEX_NAME + ".hex");
            File.WriteAllLines(strPath, astrRecords);
            return strPath;
        }

        [Fact]
        public void HexBecomesIxbenixWithHeaderBlocksAndChecksums()
        {
            // AP "123456789" at 0 in two records; data flash AA BB .. CC at 0x10000 (extended
            // linear address 0x0001) with a two-byte gap.
            string strHex = vsWriteHex(":050000003132333435FC", ":040005003637383919", ":020000040001F9",
                ":02000000AABB99", ":01000400CC2F", ":00000001FF");
            List<int> lsProgress = new List<int>();
            CHexToIXBENIX converter = new CHexToIXBENIX();
            converter.ConvertProgress += (s, e) => lsProgress.Add(e.InConvertProgressValue);
            string strMsg = "";

            // The folder without a trailing separator, as vbGetBinAndiliFilePath passes it.
            converter.vfTransferFile(strHex, strDir, ref strMsg, false);

            string strOut = Path.Combine(strDir, HEX_NAME + ".ixbenix");
            Assert.True(File.Exists(strOut), strMsg);
            byte[] aby = File.ReadAllBytes(strOut);
            BinaryReader br = new BinaryReader(new MemoryStream(aby));
            Assert.Equal("IXBENIX\0", Encoding.ASCII.GetString(br.ReadBytes(8)));
            Assert.Equal("0x8F.0x45.0x01", Encoding.ASCII.GetString(br.ReadBytes(32)).TrimEnd('\0'));
            Assert.Equal("9881H", Encoding.ASCII.GetString(br.ReadBytes(32)).TrimEnd('\0'));
            uint[] auiInfo = Enumerable.Range(0, 10).Select(i => br.ReadUInt32()).ToArray();
            // size, AP start/end/sum, DF start/end/sum, block count, block max, enable bits
            Assert.Equal(new uint[] { 386, 0, 8, 477, 0x10000, 0x10004, 1071, 2, 16, 3 }, auiInfo);
            Assert.Equal((uint)aby.Length, auiInfo[0]);
            // Block table: start, end, flags (1 data flash, 2 CRC), CRC-16/CCITT ("123456789" gives 0x29B1).
            Assert.Equal(new uint[] { 0, 8, 2, 0x29B1 }, Enumerable.Range(0, 4).Select(i => br.ReadUInt32()).ToArray());
            Assert.Equal(new uint[] { 0x10000, 0x10004, 3, 0x4654 }, Enumerable.Range(0, 4).Select(i => br.ReadUInt32()).ToArray());
            // The other 14 of the 16 block entries, four words each, are all zero.
            Assert.All(Enumerable.Range(0, 14 * 4).Select(i => br.ReadUInt32()), x => Assert.Equal(0u, x));
            // The checksum covers every byte before it.
            Assert.Equal((uint)aby.Take(368).Sum(x => x), br.ReadUInt32());
            // Only 14 bytes remain, so ReadBytes(20) returns those. The gap at 0x10002..0x10003 is
            // filled with 0xFF.
            Assert.Equal(Encoding.ASCII.GetBytes("123456789").Concat(new byte[] { 0xAA, 0xBB, 0xFF, 0xFF, 0xCC }), br.ReadBytes(20));
            Assert.Equal(100, lsProgress.Last());
        }

        [Fact]
        public void ServerMakesBinAndIxbenixBesideAHexWithoutThem()
        {
            string strHex = vsWriteHex(":050000003132333435FC", ":00000001FF");
            string strBin = "", strIli = "";

            bool boResult = new TCPServer.m_fmServer().vbGetBinAndiliFilePath("cbs-test", strHex, ref strBin, ref strIli);

            try
            {
                Assert.True(boResult);
                Assert.Equal(HEX_NAME + ".ixbenix", Path.GetFileName(strIli.Replace('\\', '/')));
                Assert.Equal("IXBENIX\0", Encoding.ASCII.GetString(File.ReadAllBytes(strIli).Take(8).ToArray()));
                // The .bin made beside the hex has the same bytes as the hex.
                Assert.Equal(File.ReadAllBytes(strHex), File.ReadAllBytes(strBin));
            }
            finally
            {
                // The outputs are in their own folder, not strDir, so that folder is removed here.
                // Separators are normalised first because the path may hold backslashes.
                Directory.Delete(Path.GetDirectoryName(strIli.Replace('\\', '/')), true);
            }
        }

        [Theory]
        [InlineData(":050000003132333435FD :00000001FF", "Checksum error at line 1")]
        [InlineData(":0500000031323334 :00000001FF", "Bad record length at line 1")]
        [InlineData(":05000000313233343G :00000001FF", "Bad record at line 1")]
        [InlineData(":00000001FF", "No data in hex file")]
        [InlineData(":050000003132333435FC", "No end of file record")]
        public void BrokenHexWritesNoFile(string strRecords, string strExpected)
        {
            // The records are packed into one space-separated string so they fit in InlineData.
            string strHex = vsWriteHex(strRecords.Split(' '));
            string strMsg = "";

            // Here the folder has a trailing separator, the other form the converter accepts.
            new CHexToIXBENIX().vfTransferFile(strHex, strDir + Path.DirectorySeparatorChar, ref strMsg);

            Assert.Equal("Convert Fail: " + strExpected, strMsg);
            Assert.False(File.Exists(Path.Combine(strDir, HEX_NAME + ".ixbenix")));
        }
    }
}
