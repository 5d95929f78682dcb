/*
 * Holds one address block: its start and end, flags for data and CRC, the block's CRC value and
 * its number.
 */
using System;


namespace WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX
{
    public struct Address
    {
        public UInt32 Start;
        public UInt32 End;
        public bool DataFlag;
        public bool CrcFlag;
        public int uiBlockCrc;
        public UInt32 uiBlockNum;
    }
}
