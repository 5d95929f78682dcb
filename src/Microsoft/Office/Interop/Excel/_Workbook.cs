/*
 * Declares the workbook members the program uses: closing the workbook, saving it and reaching its
 * sheet collection.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.CodeDom.Compiler;
    using System.Drawing.Design;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;


	[ComImport, TypeIdentifier, Guid("000208DA-0000-0000-C000-000000000046")]
    public interface _Workbook
    {
        /// <summary>
        /// LCIDConversion(3) appends a locale ID after the three optional arguments.
        /// </summary>
        [DispId(0x115), LCIDConversion(3)]
        void Close([In, Optional, MarshalAs(UnmanagedType.Struct)] object SaveChanges, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Filename, [In, Optional, MarshalAs(UnmanagedType.Struct)] object RouteWorkbook);
        /// <summary>
        /// LCIDConversion(0) makes the locale ID the only unmanaged argument.
        /// </summary>
        [DispId(0x11b), LCIDConversion(0)]
        void Save();
        Sheets Sheets { [DispId(0x1e5)] [return: MarshalAs(UnmanagedType.Interface)] get; }


    }
}
