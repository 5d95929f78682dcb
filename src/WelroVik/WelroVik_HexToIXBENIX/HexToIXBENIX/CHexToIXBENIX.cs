using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX
{
    /// <summary>
    /// Turns an Intel HEX firmware file into an .ixbenix file.
    ///
    /// Input: Intel HEX records (data 00, end of file 01, extended segment 02 and extended linear
    /// 04 addresses; start records 03/05 carry no data). Every record's checksum is checked and
    /// the end-of-file record must be there. Data at the same address twice keeps the later byte.
    ///
    /// Blocks: the data is cut into blocks (Address) of contiguous addresses; runs less than
    /// BLOCK_GAP (one 4 KB flash sector) apart stay one block, the gap filled with 0xFF (erased
    /// flash). With more than one block the last one is the data flash (DataFlag), the ones before
    /// it the AP; a single block is all AP. Each block has a CRC-16/CCITT (poly 0x1021, start
    /// 0xFFFF) over its bytes (CrcFlag). At most BLOCK_MAX blocks.
    ///
    /// Output layout (numbers little-endian, 32 bits):
    ///   0   8  "IXBENIX" and a zero byte
    ///   8  32  CFileInfor.strFirmware_Version, ASCII, zero padded (from the hex name's
    ///          "V0x..", e.g. "0x8F.0x45.0x01"; empty when the name has none)
    ///  40  32  CFileInfor.strMCUType, ASCII, zero padded (the IC name in the hex name, such as
    ///          "9881H"; empty when none)
    ///  72   4  uinSize: length of the whole .ixbenix file
    ///  76  12  uinAP_Start_Addr, uinAP_End_Addr (last address), uinAP_CheckSum
    ///  88  12  uinDataFlash_Start_Addr, uinDataFlash_End_Addr, uinDataFlash_CheckSum (0 without DF)
    /// 100  12  uinBlockNum, uinBlockMaxNum (BLOCK_MAX), uinBlockEnableBit (bit n: block n used)
    /// 112 256  block table, BLOCK_MAX entries of 16 bytes: Start, End (last address), flags (bit 0
    ///          DataFlag, bit 1 CrcFlag), uiBlockCrc; unused entries are zero
    /// 368   4  header checksum: sum of bytes 0..367
    /// 372 ...  the bytes of each block in table order (End - Start + 1 each)
    /// The AP and DF checksums are 32-bit sums of the bytes of their blocks (fill bytes included).
    /// </summary>
    public class CHexToIXBENIX
    {
        public const int BLOCK_MAX = 16;
        public const uint BLOCK_GAP = 0x1000;
        const int HEADER_SIZE = 372;

        /// <summary>Progress of a conversion, 0 to 100.</summary>
        public event EventHandler<ConvertProgressEventArgs> ConvertProgress;

        public CHexToIXBENIX()
        {
        }

        /// <summary>
        /// Converts strHexPath into strOutFolder + hex name + ".ixbenix". strMsg tells the result or
        /// why no file was written; boShowMessage also shows it in a message box.
        /// </summary>
        public void vfTransferFile(string strHexPath, string strOutFolder, ref string strMsg, bool boShowMessage = false)
        {
            try
            {
                if (!strOutFolder.EndsWith("\\") && !strOutFolder.EndsWith("/"))
                    strOutFolder += Path.DirectorySeparatorChar;
                string strOutPath = strOutFolder + Path.GetFileNameWithoutExtension(strHexPath) + ".ixbenix";
                string strError;
                SortedDictionary<uint, byte> dicData = vdicReadHex(strHexPath, out strError);
                if (dicData == null)
                    strMsg = "Convert Fail: " + strError;
                else
                {
                    byte[] abyFile = vabyBuild(dicData, Path.GetFileNameWithoutExtension(strHexPath), out strError);
                    if (abyFile == null)
                        strMsg = "Convert Fail: " + strError;
                    else
                    {
                        File.WriteAllBytes(strOutPath, abyFile);
                        vfProgress(100);
                        strMsg = "Convert Success: " + strOutPath;
                    }
                }
            }
            catch (Exception ex)
            {
                strMsg = "Convert Fail: " + ex.Message;
            }
            if (boShowMessage)
                MessageBox.Show(strMsg);
        }

        void vfProgress(int inValue)
        {
            ConvertProgress?.Invoke(this, new ConvertProgressEventArgs(inValue));
        }

        SortedDictionary<uint, byte> vdicReadHex(string strHexPath, out string strError)
        {
            strError = "";
            if (!File.Exists(strHexPath))
            {
                strError = "Hex file not found " + strHexPath;
                return null;
            }
            string[] astrLines = File.ReadAllLines(strHexPath);
            SortedDictionary<uint, byte> dicData = new SortedDictionary<uint, byte>();
            uint uiBase = 0;
            int inLastPercent = -1;
            for (int i = 0; i < astrLines.Length; i++)
            {
                string strLine = astrLines[i].Trim();
                if (strLine == "")
                    continue;
                byte[] abyRecord;
                if (!strLine.StartsWith(":") || strLine.Length < 11 || strLine.Length % 2 == 0 || (abyRecord = vabyParseHex(strLine.Substring(1))) == null)
                {
                    strError = "Bad record at line " + (i + 1);
                    return null;
                }
                if (abyRecord.Length != abyRecord[0] + 5)
                {
                    strError = "Bad record length at line " + (i + 1);
                    return null;
                }
                if (abyRecord.Sum(x => x) % 256 != 0)
                {
                    strError = "Checksum error at line " + (i + 1);
                    return null;
                }
                uint uiOffset = (uint)(abyRecord[1] << 8 | abyRecord[2]);
                switch (abyRecord[3])
                {
                    case 0x00:
                        for (int n = 0; n < abyRecord[0]; n++)
                            dicData[uiBase + uiOffset + (uint)n] = abyRecord[4 + n];
                        break;
                    case 0x01:
                        if (dicData.Count == 0)
                        {
                            strError = "No data in hex file";
                            return null;
                        }
                        return dicData;
                    case 0x02:
                        uiBase = (uint)(abyRecord[4] << 8 | abyRecord[5]) << 4;
                        break;
                    case 0x04:
                        uiBase = (uint)(abyRecord[4] << 8 | abyRecord[5]) << 16;
                        break;
                }
                int inPercent = (i + 1) * 90 / astrLines.Length;
                if (inPercent != inLastPercent)
                    vfProgress(inLastPercent = inPercent);
            }
            strError = "No end of file record";
            return null;
        }

        static byte[] vabyParseHex(string strHex)
        {
            byte[] abyData = new byte[strHex.Length / 2];
            for (int i = 0; i < abyData.Length; i++)
            {
                if (!byte.TryParse(strHex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out abyData[i]))
                    return null;
            }
            return abyData;
        }

        byte[] vabyBuild(SortedDictionary<uint, byte> dicData, string strHexName, out string strError)
        {
            strError = "";
            // Blocks of addresses, joined across gaps below BLOCK_GAP.
            List<Address> lsBlocks = new List<Address>();
            Address block = new Address();
            bool boOpen = false;
            foreach (uint uiAddr in dicData.Keys)
            {
                if (boOpen && uiAddr - block.End < BLOCK_GAP)
                    block.End = uiAddr;
                else
                {
                    if (boOpen)
                        lsBlocks.Add(block);
                    block = new Address { Start = uiAddr, End = uiAddr };
                    boOpen = true;
                }
            }
            lsBlocks.Add(block);
            if (lsBlocks.Count > BLOCK_MAX)
            {
                strError = "Too many blocks: " + lsBlocks.Count + " (max " + BLOCK_MAX + ")";
                return null;
            }

            List<byte[]> lsBlockData = new List<byte[]>();
            for (int i = 0; i < lsBlocks.Count; i++)
            {
                Address a = lsBlocks[i];
                byte[] abyBlock = new byte[a.End - a.Start + 1];
                for (uint n = 0; n < abyBlock.Length; n++)
                {
                    byte by;
                    abyBlock[n] = dicData.TryGetValue(a.Start + n, out by) ? by : (byte)0xFF;
                }
                a.DataFlag = lsBlocks.Count > 1 && i == lsBlocks.Count - 1;
                a.CrcFlag = true;
                a.uiBlockCrc = inCrc16(abyBlock);
                a.uiBlockNum = (uint)i;
                lsBlocks[i] = a;
                lsBlockData.Add(abyBlock);
            }

            CFileInfor info = new CFileInfor();
            Match mVersion = Regex.Match(strHexName, @"V(0x[0-9A-Fa-f]+(\.0x[0-9A-Fa-f]+)*)");
            info.strFirmware_Version = mVersion.Success ? mVersion.Groups[1].Value : "";
            Match mIC = Regex.Match(strHexName, @"(?<![0-9A-Za-z])\d{4,5}[A-Z](?![0-9A-Za-z])");
            info.strMCUType = mIC.Success ? mIC.Value : "";
            info.uinSize = (uint)(HEADER_SIZE + lsBlockData.Sum(x => x.Length));
            int inAPCount = lsBlocks.Count(x => !x.DataFlag);
            info.uinAP_Start_Addr = lsBlocks[0].Start;
            info.uinAP_End_Addr = lsBlocks[inAPCount - 1].End;
            info.uinAP_CheckSum = uiSum(lsBlockData.Take(inAPCount));
            if (inAPCount < lsBlocks.Count)
            {
                info.uinDataFlash_Start_Addr = lsBlocks[inAPCount].Start;
                info.uinDataFlash_End_Addr = lsBlocks[inAPCount].End;
                info.uinDataFlash_CheckSum = uiSum(lsBlockData.Skip(inAPCount));
            }
            info.uinBlockNum = (uint)lsBlocks.Count;
            info.uinBlockMaxNum = BLOCK_MAX;
            info.uinBlockEnableBit = (uint)((1L << lsBlocks.Count) - 1);

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(Encoding.ASCII.GetBytes("IXBENIX\0"));
                bw.Write(abyFixed(info.strFirmware_Version, 32));
                bw.Write(abyFixed(info.strMCUType, 32));
                foreach (uint ui in new[] { info.uinSize, info.uinAP_Start_Addr, info.uinAP_End_Addr, info.uinAP_CheckSum,
                    info.uinDataFlash_Start_Addr, info.uinDataFlash_End_Addr, info.uinDataFlash_CheckSum,
                    info.uinBlockNum, info.uinBlockMaxNum, info.uinBlockEnableBit })
                    bw.Write(ui);
                for (int i = 0; i < BLOCK_MAX; i++)
                {
                    Address a = i < lsBlocks.Count ? lsBlocks[i] : new Address();
                    bw.Write(a.Start);
                    bw.Write(a.End);
                    bw.Write((uint)((a.DataFlag ? 1 : 0) | (a.CrcFlag ? 2 : 0)));
                    bw.Write(a.uiBlockCrc);
                }
                bw.Flush();
                uint uiHeaderSum = 0;
                foreach (byte by in ms.ToArray())
                    uiHeaderSum += by;
                bw.Write(uiHeaderSum);
                foreach (byte[] abyBlock in lsBlockData)
                    bw.Write(abyBlock);
                bw.Flush();
                return ms.ToArray();
            }
        }

        static byte[] abyFixed(string strText, int inLength)
        {
            byte[] aby = new byte[inLength];
            byte[] abyText = Encoding.ASCII.GetBytes(strText);
            Array.Copy(abyText, aby, Math.Min(abyText.Length, inLength - 1));
            return aby;
        }

        static uint uiSum(IEnumerable<byte[]> lsData)
        {
            uint uiSum = 0;
            foreach (byte[] aby in lsData)
                foreach (byte by in aby)
                    uiSum += by;
            return uiSum;
        }

        static int inCrc16(byte[] abyData)
        {
            int inCrc = 0xFFFF;
            foreach (byte by in abyData)
            {
                inCrc ^= by << 8;
                for (int n = 0; n < 8; n++)
                    inCrc = (inCrc & 0x8000) != 0 ? ((inCrc << 1) ^ 0x1021) & 0xFFFF : (inCrc << 1) & 0xFFFF;
            }
            return inCrc;
        }
    }
}
