/*
 * Declares the part of Excel's cell-range object that this program calls, as a COM interface
 * reached only through IDispatch. It covers fitting, deleting, counting, reaching cells and rows,
 * and reading or writing values through an indexer or Value. Calls are bound by dispatch ID rather
 * than by vtable slot, so each DispId must match the one Excel assigns to that member.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Drawing.Design;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

	[ComImport, Guid("00020846-0000-0000-C000-000000000046"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range : IEnumerable
    {
        [DispId(0xed), MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object AutoFit();
        Range Cells { [DispId(0xee), MethodImpl(MethodImplOptions.PreserveSig)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        int Count { [DispId(0x76), MethodImpl(MethodImplOptions.PreserveSig)] get; }
        /// <summary>
        /// The indexer maps to dispatch ID 0, the default member, and both of its indices are
        /// optional. Results come back as dynamic, so their type is known only at run time.
        /// </summary>
        [IndexerName("_Default")]
        dynamic this[[In, Optional, MarshalAs(UnmanagedType.Struct)] object RowIndex, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ColumnIndex] { [DispId(0), MethodImpl(MethodImplOptions.PreserveSig)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0), MethodImpl(MethodImplOptions.PreserveSig)] [param: In, Optional, MarshalAs(UnmanagedType.Struct)] set; }
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(0x75)]
        object Delete([In, Optional, MarshalAs(UnmanagedType.Struct)] object Shift);
        Range Rows { [DispId(0x102), MethodImpl(MethodImplOptions.PreserveSig)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        dynamic Value { get; set; }

    }
}
