// Stand-in for Excel 2003's COM interop (namespace Excel). Microsoft Excel can't run here, so these
// classes keep only the members that Share.Office calls and hand the real .xls work to NPOI (HSSF).
using System;
using System.IO;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Excel
{
    public enum XlWBATemplate
    {
        xlWBATWorksheet = -4167
    }

    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3
    }

    public interface Application
    {
        Workbooks Workbooks { get; }
        void Quit();
    }

    public class ApplicationClass : Application
    {
        private readonly Workbooks workbooks = new Workbooks();

        public Workbooks Workbooks
        {
            get
            {
                return workbooks;
            }
        }

        public void Quit()
        {
            // the workbooks are held in memory only: no process or file stays open
        }
    }

    public class Workbooks
    {
        public Workbook Open(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                return new Workbook(new HSSFWorkbook(fs));
            }
        }

        /// <summary>
        /// The template argument is ignored and the result is always one empty sheet named Sheet1,
        /// whereas Excel's Add builds the new workbook from a file when it is given a file name.
        /// </summary>
        public Workbook Add(object template)
        {
            HSSFWorkbook book = new HSSFWorkbook();
            book.CreateSheet("Sheet1");
            return new Workbook(book);
        }
    }

    public class Workbook
    {
        internal readonly HSSFWorkbook book;

        public Workbook(HSSFWorkbook book)
        {
            this.book = book;
        }

        public Sheets Sheets
        {
            get
            {
                return new Sheets(this);
            }
        }

        public object ActiveSheet
        {
            get
            {
                return new Worksheet(this, book.GetSheetAt(book.ActiveSheetIndex));
            }
        }

        /// <summary>
        /// Only Filename is used and the file is always written as .xls, whereas Excel's SaveAs
        /// also applies the format, passwords and access mode given.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            using (FileStream fs = new FileStream((string)Filename, FileMode.Create))
            {
                book.Write(fs);
            }
        }
    }

    public class Sheets
    {
        private readonly Workbook workbook;

        public Sheets(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public object this[int index]
        {
            get
            {
                return new Worksheet(workbook, workbook.book.GetSheetAt(index - 1));
            }
        }
    }

    public class Worksheet
    {
        private readonly Workbook workbook;
        private readonly ISheet sheet;

        public Worksheet(Workbook workbook, ISheet sheet)
        {
            this.workbook = workbook;
            this.sheet = sheet;
        }

        public Range Cells
        {
            get
            {
                return new Range(sheet);
            }
        }

        public object Next
        {
            get
            {
                int index = workbook.book.GetSheetIndex(sheet) + 1;
                return index < workbook.book.NumberOfSheets ? new Worksheet(workbook, workbook.book.GetSheetAt(index)) : null;
            }
        }

        // As in Excel: the copy lands before 'before' or after 'after' and becomes the active sheet.
        public void Copy(object before, object after)
        {
            Worksheet target = before as Worksheet ?? (Worksheet)after;
            HSSFWorkbook dest = target.workbook.book;
            string baseName = Regex.Replace(sheet.SheetName, @" \(\d+\)$", "");
            string name = sheet.SheetName;
            for (int n = 2; dest.GetSheet(name) != null; n++)
                name = baseName + " (" + n + ")";
            if (dest == workbook.book)
                sheet.CopySheet(name);
            else
                ((HSSFSheet)sheet).CopyTo(dest, name, true, true);
            int index = dest.GetSheetIndex(target.sheet) + (before is Worksheet ? 0 : 1);
            dest.SetSheetOrder(name, index);
            dest.SetActiveSheet(index);
            dest.SetSelectedTab(index);
        }

        public void Delete()
        {
            workbook.book.RemoveSheetAt(workbook.book.GetSheetIndex(sheet));
        }
    }

    public class Range
    {
        private readonly ISheet sheet;

        public Range(ISheet sheet)
        {
            this.sheet = sheet;
        }

        // Rows and columns are 1-based, as in Excel.
        public object this[int row, int column]
        {
            set
            {
                IRow cellRow = sheet.GetRow(row - 1) ?? sheet.CreateRow(row - 1);
                ICell cell = cellRow.GetCell(column - 1) ?? cellRow.CreateCell(column - 1);
                // Every value is stored as text, whereas Excel keeps numeric values as numbers.
                cell.SetCellValue(Convert.ToString(value));
            }
        }
    }
}
