// Stand-in for Excel's COM automation (Microsoft.Office.Interop.Excel: Application, Workbook and
// the objects behind the interfaces in src/Microsoft/Office/Interop/Excel). There is no Excel
// here, so the workbooks are opened, read, edited and saved with ClosedXML (.xlsx files). Rows
// and columns are 1-based as in Excel; a range's Cells[row, column] counts from the range's top
// left cell and may reach past the range, an empty cell's Value is null, UsedRange of an empty
// sheet is A1, and deleting an entire row moves the rows below it up.
// TCPServer.Marshal (at the end) lets the code's Marshal.FinalReleaseComObject calls release real
// COM objects as before and pass over these objects, which hold no COM reference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public interface Workbook : _Workbook
    {
    }

    public class Application
    {
        readonly XlWorkbooks workbooks;

        public Application()
        {
            workbooks = new XlWorkbooks();
        }

        public Workbooks Workbooks { get { return workbooks; } }

        public bool DisplayAlerts { get; set; } = true;

        public bool Visible { get; set; }

        /// <summary>Rows of the active sheet: the first sheet of the workbook opened last.</summary>
        public Range Rows { get { return ((_Worksheet)workbooks.lsOpen.Last().Sheets[1]).Rows; } }

        /// <summary>Closes every workbook still open, without saving.</summary>
        public void Quit()
        {
            foreach (XlWorkbook workbook in workbooks.lsOpen.ToList())
                workbook.Close(false, Type.Missing, Type.Missing);
        }
    }

    class XlWorkbooks : Workbooks
    {
        internal readonly List<XlWorkbook> lsOpen = new List<XlWorkbook>();

        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            XlWorkbook workbook = new XlWorkbook(this, new XLWorkbook(Filename));
            lsOpen.Add(workbook);
            return workbook;
        }

        public IEnumerator GetEnumerator() { return lsOpen.ToList().GetEnumerator(); }
    }

    class XlWorkbook : Workbook
    {
        readonly XlWorkbooks owner;
        internal readonly XLWorkbook book;

        internal XlWorkbook(XlWorkbooks owner, XLWorkbook book)
        {
            this.owner = owner;
            this.book = book;
        }

        public Sheets Sheets { get { return new XlSheets(book); } }

        public void Save() { book.Save(); }

        /// <summary>Saves first only when SaveChanges is true (to Filename when one is given); closing twice does nothing.</summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            if (!owner.lsOpen.Contains(this))
                return;
            if (SaveChanges is bool && (bool)SaveChanges)
            {
                if (Filename is string)
                    book.SaveAs((string)Filename);
                else
                    book.Save();
            }
            book.Dispose();
            owner.lsOpen.Remove(this);
        }
    }

    class XlSheets : Sheets
    {
        readonly XLWorkbook book;

        internal XlSheets(XLWorkbook book) { this.book = book; }

        public int Count { get { return book.Worksheets.Count; } }

        /// <summary>A sheet by 1-based position or by name.</summary>
        public dynamic this[object Index]
        {
            get { return new XlWorksheet(Index is string ? book.Worksheet((string)Index) : book.Worksheet(Convert.ToInt32(Index))); }
        }

        public IEnumerator GetEnumerator() { return book.Worksheets.Select(x => new XlWorksheet(x)).GetEnumerator(); }
    }

    class XlWorksheet : _Worksheet
    {
        internal const int inMaxRow = 1048576, inMaxColumn = 16384;
        readonly IXLWorksheet sheet;

        internal XlWorksheet(IXLWorksheet sheet) { this.sheet = sheet; }

        public Range Cells { get { return new XlRange(sheet, 1, 1, inMaxRow, inMaxColumn, false); } }

        public Range Rows { get { return new XlRange(sheet, 1, 1, inMaxRow, inMaxColumn, true); } }

        /// <summary>From the first to the last cell holding a value or a format; A1 when there is none.</summary>
        public Range UsedRange
        {
            get
            {
                IXLRange used = sheet.RangeUsed(XLCellsUsedOptions.All);
                if (used == null)
                    return new XlRange(sheet, 1, 1, 1, 1, false);
                return new XlRange(sheet, used.FirstRow().RowNumber(), used.FirstColumn().ColumnNumber(), used.LastRow().RowNumber(), used.LastColumn().ColumnNumber(), false);
            }
        }
    }

    /// <summary>A block of cells; in rows mode (the Rows property) it counts and indexes rows.</summary>
    class XlRange : Range
    {
        readonly IXLWorksheet sheet;
        readonly int inRow1, inColumn1, inRow2, inColumn2;
        readonly bool boRows;

        internal XlRange(IXLWorksheet sheet, int inRow1, int inColumn1, int inRow2, int inColumn2, bool boRows)
        {
            this.sheet = sheet;
            this.inRow1 = inRow1;
            this.inColumn1 = inColumn1;
            this.inRow2 = inRow2;
            this.inColumn2 = inColumn2;
            this.boRows = boRows;
        }

        public Range Cells { get { return new XlRange(sheet, inRow1, inColumn1, inRow2, inColumn2, false); } }

        public Range Rows { get { return new XlRange(sheet, inRow1, inColumn1, inRow2, inColumn2, true); } }

        public int Count { get { return boRows ? inRow2 - inRow1 + 1 : (inRow2 - inRow1 + 1) * (inColumn2 - inColumn1 + 1); } }

        /// <summary>
        /// In rows mode [row] is that row of the range; else [row, column] is one cell. Setting
        /// it sets the cell's value.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int inRow = inRow1 + Convert.ToInt32(RowIndex) - 1;
                if (boRows)
                    return new XlRange(sheet, inRow, inColumn1, inRow, inColumn2, false);
                int inColumn = inColumn1 + Convert.ToInt32(ColumnIndex) - 1;
                return new XlRange(sheet, inRow, inColumn, inRow, inColumn, false);
            }
            set
            {
                ((XlRange)this[RowIndex, ColumnIndex]).Value = value;
            }
        }

        /// <summary>The cell's value (string, double, bool, DateTime) or null when empty; a block gives object[,].</summary>
        public dynamic Value
        {
            get
            {
                if (inRow1 == inRow2 && inColumn1 == inColumn2)
                    return CellValue(sheet.Cell(inRow1, inColumn1));
                object[,] values = new object[inRow2 - inRow1 + 1, inColumn2 - inColumn1 + 1];
                for (int r = inRow1; r <= inRow2; r++)
                    for (int c = inColumn1; c <= inColumn2; c++)
                        values[r - inRow1, c - inColumn1] = CellValue(sheet.Cell(r, c));
                return values;
            }
            set
            {
                object newValue = value is DBNull ? null : (object)value;
                foreach (IXLCell cell in sheet.Range(inRow1, inColumn1, inRow2, inColumn2).Cells(false))
                {
                    if (newValue == null)
                        cell.Clear(XLClearOptions.Contents);
                    else
                        cell.Value = newValue;
                }
            }
        }

        /// <summary>Entire rows are removed (rows below move up); other blocks shift left for xlToLeft, else up.</summary>
        public object Delete(object Shift)
        {
            if (inColumn1 == 1 && inColumn2 == XlWorksheet.inMaxColumn)
                sheet.Rows(inRow1, inRow2).Delete();
            else
                sheet.Range(inRow1, inColumn1, inRow2, inColumn2).Delete(Shift is XlDirection && (XlDirection)Shift == XlDirection.xlToLeft ? XLShiftDeletedCells.ShiftCellsLeft : XLShiftDeletedCells.ShiftCellsUp);
            return true;
        }

        /// <summary>Fits the height of the range's rows that hold anything to their contents.</summary>
        public object AutoFit()
        {
            foreach (IXLRow row in sheet.RowsUsed(XLCellsUsedOptions.All).Where(x => x.RowNumber() >= inRow1 && x.RowNumber() <= inRow2))
                row.AdjustToContents();
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            for (int r = inRow1; r <= inRow2; r++)
            {
                if (boRows)
                    yield return new XlRange(sheet, r, inColumn1, r, inColumn2, false);
                else
                    for (int c = inColumn1; c <= inColumn2; c++)
                        yield return new XlRange(sheet, r, c, r, c, false);
            }
        }

        static object CellValue(IXLCell cell)
        {
            return cell.IsEmpty() ? null : cell.Value;
        }
    }
}

namespace TCPServer
{
    static class Marshal
    {
        public static int FinalReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o) : 0;
        }

        public static int GetHRForException(Exception e)
        {
            return System.Runtime.InteropServices.Marshal.GetHRForException(e);
        }
    }
}
