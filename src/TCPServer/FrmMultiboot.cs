/*
 * Defines a value type that groups the descriptive fields of one SVN record, such as IC type,
 * glass data, interface and project names, together with the kind of record it is.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

using Ionic.Zip;
using Newtonsoft.Json.Linq;

namespace TCPServer
{
    public struct stuSVNInfo
    {
        public enSVNType SVNType;
        public string strICType;
        public string strGlassFactory;
        public string strGlassSize;
        public string strDDIMode;
        public string strInterface;
        public string strOtherInfo;
        public string strExcelID;
        public string strBrandName;
        public string strDesignHouse;
        public string strProjectName;
    }

    /// <summary>
    /// Kinds of SVN record that stuSVNInfo.SVNType can hold.
    /// </summary>
    public enum enSVNType
    {
        Product,
        GlassVerify,
        AMTest
    }

}
