/*
 * Declares the worksheet members the program reads: its full cell grid, its rows and its used
 * range, each returned as a Range.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.CodeDom.Compiler;
    using System.Drawing.Design;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

	[ComImport]
    [Guid("000208D8-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface _Worksheet
    {
        Range Cells { [DispId(0xee)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Range Rows { [DispId(0x102)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// LCIDConversion(0) passes a locale ID as the getter's only argument.
        /// </summary>
        Range UsedRange { [LCIDConversion(0), DispId(0x19c)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
