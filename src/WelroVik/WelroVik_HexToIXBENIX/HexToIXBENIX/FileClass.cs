using System;

namespace WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX
{
    /// <summary>
    /// 進度條轉換事件參數
    /// </summary>
    public class ConvertProgressEventArgs : EventArgs
    {
        /// <summary>
        /// 進度條轉換值
        /// </summary>
        public int InConvertProgressValue { get; private set; }

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="inValue">傳回值</param>
        public ConvertProgressEventArgs(int inValue)
        {
            // Progress value passed to handlers. The range depends on whoever raises the event.
            InConvertProgressValue = inValue;
        }
    }

    /// <summary>
    /// 成功轉換產生的ili檔的檔案基本資訊
    /// </summary>
    public class CFileInfor
    {
        /// <summary>
        /// 韌體版本
        /// </summary>
        public string strFirmware_Version;
        /// <summary>
        /// 晶片類型
        /// </summary>
        public string strMCUType;
        /// <summary>
        /// 檔案大小
        /// </summary>
        public uint uinSize;
        /// <summary>
        /// AP起始位址
        /// </summary>
        public uint uinAP_Start_Addr;
        /// <summary>
        /// AP結束位址
        /// </summary>
        public uint uinAP_End_Addr;
        /// <summary>
        /// AP的Checksum
        /// </summary>
        public uint uinAP_CheckSum;
        /// <summary>
        /// DF起始位址
        /// </summary>
        public uint uinDataFlash_Start_Addr;
        /// <summary>
        /// DF結束位址
        /// </summary>
        public uint uinDataFlash_End_Addr;
        /// <summary>
        /// DF的Checksum
        /// </summary>
        public uint uinDataFlash_CheckSum;
        /// <summary>
        /// 實際的Block數
        /// </summary>
        public uint uinBlockNum;
        /// <summary>
        /// 支援的最大Block數
        /// </summary>
        public uint uinBlockMaxNum;
        /// <summary>
        /// Block的Enable bit
        /// </summary>
        public uint uinBlockEnableBit;
    }

}
