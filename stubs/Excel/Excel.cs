// Stand-in for Microsoft.Office.Interop.Excel (Excel's COM automation): only the members MIVENIX
// calls, working on real .xlsx files through ClosedXML. Plain classes, not COM objects, so
// Marshal.IsComObject is false for all of them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; } = true;
        public void Quit() { foreach (var wb in Workbooks.Open_.ToList()) wb.Close(false); }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Open_ = new List<Workbook>();

        public Workbook Open(string Filename, object ReadOnly = null)
        {
            var wb = new Workbook(this, new XLWorkbook(Filename));
            Open_.Add(wb);
            return wb;
        }
    }

    public class Workbook
    {
        readonly Workbooks owner;
        readonly XLWorkbook xl;

        internal Workbook(Workbooks owner, XLWorkbook xl) { this.owner = owner; this.xl = xl; }

        public Sheets Sheets => new Sheets(xl);

        public void Save() => xl.Save();

        // Closes without saving (the plug-in always passes false); closing twice is harmless, as the
        // plug-in's error path does it.
        public void Close(object SaveChanges = null)
        {
            if (owner.Open_.Remove(this)) xl.Dispose();
        }
    }

    public class Sheets
    {
        readonly XLWorkbook xl;
        internal Sheets(XLWorkbook xl) { this.xl = xl; }

        // Excel throws DISP_E_BADINDEX for a sheet name it does not hold.
        public Worksheet this[string name] => xl.Worksheets.TryGetWorksheet(name, out var ws)
            ? new Worksheet(ws)
            : throw new COMException("Invalid index. (Exception from HRESULT: 0x8002000B (DISP_E_BADINDEX))", unchecked((int)0x8002000B));

        // Like Excel: a new "SheetN" before the active sheet, which it then becomes.
        public Worksheet Add()
        {
            int n = 1;
            while (xl.Worksheets.Contains("Sheet" + n)) n++;
            var active = xl.Worksheets.FirstOrDefault(w => w.TabActive);
            var ws = xl.Worksheets.Add("Sheet" + n, active?.Position ?? 1);
            foreach (var w in xl.Worksheets) w.TabSelected = false;
            ws.SetTabActive().SetTabSelected();
            return new Worksheet(ws);
        }
    }

    public class Worksheet
    {
        readonly IXLWorksheet ws;
        internal Worksheet(IXLWorksheet ws) { this.ws = ws; }

        public string Name { set => ws.Name = value; }
        public Range Cells => new Range(ws, ws.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));
        public Range UsedRange => new Range(ws, ws.RangeUsed(XLCellsUsedOptions.All) ?? ws.Range(1, 1, 1, 1));
    }

    public class Range
    {
        readonly IXLWorksheet ws;
        readonly IXLRange range;
        internal Range(IXLWorksheet ws, IXLRange range) { this.ws = ws; this.range = range; }

        IXLCell First => range.FirstCell();

        // Cells[row, column] relative to this range: reads give the cell's Range, writes set its value.
        public object this[int RowIndex, int ColumnIndex]
        {
            get => new Range(ws, range.Cell(RowIndex, ColumnIndex).AsRange());
            set => range.Cell(RowIndex, ColumnIndex).Value = XLCellValue.FromObject(value);
        }

        // Value as Excel gives it for one cell: null, a double, or else the cell's text.
        public object Value
        {
            get
            {
                var v = First.Value;
                switch (v.Type)
                {
                    case XLDataType.Blank: return null;
                    case XLDataType.Number: return v.GetNumber();
                    case XLDataType.Text: return v.GetText();
                    default: return v.ToString();
                }
            }
        }

        public object NumberFormat
        {
            set => range.Style.NumberFormat.Format = value?.ToString();
        }

        public void Clear() => range.Clear();
    }
}
