/*
 * Declares the Excel sheet collection as an embedded interop type: a count, and an indexer at
 * dispatch ID 0 that marshals each item back as IDispatch and hands it to callers as dynamic.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Drawing.Design;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.CodeDom.Compiler;
    using System.Collections;

	[ComImport, Guid("000208D7-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface Sheets : IEnumerable
    {
        int Count { [DispId(0x76)] get; }
        [IndexerName("_Default")]
        dynamic this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [DispId(0)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }


    }
}
