/*
 * Runs the Excel2003 exporter end to end against a real .xls template. Each test gets a fresh temp
 * directory holding a one-sheet template and an XML config written by Excel(). It feeds in
 * DataSets built by Data() and reads the output back with NPOI to check cells. xUnit makes a new
 * instance per test, so the constructor and Dispose set up and remove that directory around every
 * test.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.UI;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Share.Office;
using Xunit;

public class ExportTests : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps the files of different tests apart.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string template;
    private readonly string buffer;

    public ExportTests()
    {
        template = Path.Combine(dir, "orders.xls");
        buffer = Path.Combine(dir, "buffer");
        Directory.CreateDirectory(dir);
        HSSFWorkbook book = new HSSFWorkbook();
        // A1 of the template holds fixed text, so the tests can see that template content survives
        // the fill.
        book.CreateSheet("Orders").CreateRow(0).CreateCell(0).SetCellValue("Customer:");
        using (FileStream fs = File.Create(template))
        {
            book.Write(fs);
        }
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Rows and columns in the config are 1-based, while DataColumn is a 0-based table column and
    /// Cell() below is 0-based. For example, Row 1 Column 2 DataColumn 1 puts Customer ("ACME") at
    /// Cell(sheet, 0, 1), and BeginRow 3 makes the first data row index 2.
    /// </summary>
    private IEXCEL Excel(string fillMode = "2", string maxCount = "0", string filePath = null)
    {
        string config = Path.Combine(dir, "templets.xml");
        File.WriteAllText(config, "<Templets LocalBuffer=\"" + buffer + "\" EXCELVersion=\"2003\">"
            + "<Templet Name=\"Orders\" FilePath=\"" + (filePath ?? template) + "\" SheetID=\"1\">"
            + "<Custom DataTableIndex=\"0\"><Item Row=\"1\" Column=\"2\" DataColumn=\"1\" /></Custom>"
            + "<Items DataTableIndex=\"1\" BeginRow=\"3\" MaxCount=\"" + maxCount + "\" Pagination=\"0\" FillMode=\"" + fillMode + "\">"
            + "<Item Column=\"1\" DataColumn=\"2\" /><Item Column=\"3\" DataColumn=\"0\" /></Items>"
            + "</Templet></Templets>");
        return new Excel2003(config);
    }

    /// <summary>
    /// Table 0 has a single header row ("7", "ACME"); row i of table 1 holds Id i, Qty 10*i and
    /// Name "Item" + i.
    /// </summary>
    private static DataSet Data(int rows)
    {
        DataSet ds = new DataSet();
        DataTable head = ds.Tables.Add("Head");
        head.Columns.Add("No");
        head.Columns.Add("Customer");
        head.Rows.Add("7", "ACME");
        DataTable items = ds.Tables.Add("Items");
        items.Columns.Add("Id");
        items.Columns.Add("Qty");
        items.Columns.Add("Name");
        for (int i = 1; i <= rows; i++)
            items.Rows.Add(i.ToString(), (i * 10).ToString(), "Item" + i);
        return ds;
    }

    private static ISheet Sheet(string file)
    {
        using (FileStream fs = File.OpenRead(file))
        {
            return new HSSFWorkbook(fs).GetSheetAt(0);
        }
    }

    /// <summary>
    /// Returns null when the row or cell does not exist. It reads StringCellValue because the
    /// exporter writes every value as text.
    /// </summary>
    private static string Cell(ISheet sheet, int row, int column)
    {
        IRow r = sheet.GetRow(row);
        ICell c = r == null ? null : r.GetCell(column);
        return c == null ? null : c.StringCellValue;
    }

    [Fact]
    public void ExecSaveDataToExcel_FillsTheTemplateIntoLocalBuffer()
    {
        // A copy of /bin/sleep named EXCEL stands in for another Excel process, and the export
        // must leave it running, so this test needs a Unix-like system.
        string otherExcel = Path.Combine(dir, "EXCEL");
        File.Copy("/bin/sleep", otherExcel);
        Process other = Process.Start(otherExcel, "30");
        string path = Excel().ExecSaveDataToExcel(Data(2), "Orders");
        Assert.False(other.HasExited);
        other.Kill();

        Assert.Equal(buffer, Path.GetDirectoryName(path));
        ISheet sheet = Sheet(path);
        Assert.Equal("Orders", sheet.SheetName);
        Assert.Equal("Customer:", Cell(sheet, 0, 0));
        Assert.Equal("ACME", Cell(sheet, 0, 1));
        Assert.Equal("Item1", Cell(sheet, 2, 0));
        Assert.Equal("1", Cell(sheet, 2, 2));
        Assert.Equal("Item2", Cell(sheet, 3, 0));
        // With FillMode 2 only the mapped columns are written, so Qty (column index 1) stays
        // empty.
        Assert.Null(Cell(sheet, 3, 1));
    }

    [Fact]
    public void ExecSaveDataToExcelExp_TemplatePathTakesThePlaceOfFilePath()
    {
        // The configured template file does not exist, so the plain call returns an empty string,
        // while the Exp call succeeds with the real template.
        IEXCEL excel = Excel(filePath: Path.Combine(dir, "missing.xls"));

        Assert.Equal(string.Empty, excel.ExecSaveDataToExcel(Data(1), "Orders"));
        Assert.Equal("Item1", Cell(Sheet(excel.ExecSaveDataToExcelExp(Data(1), "Orders", template)), 2, 0));
    }

    [Fact]
    public void ExeSaveAsData_SavesAtTheGivenPath()
    {
        string saveAs = Path.Combine(dir, "out.xls");
        string saveAsExp = Path.Combine(dir, "outExp.xls");
        IEXCEL excel = Excel(filePath: Path.Combine(dir, "missing.xls"));

        Assert.True(excel.ExeSaveAsDataExp(Data(1), "Orders", saveAsExp, template));
        Assert.True(Excel().ExeSaveAsData(Data(1), "Orders", saveAs));
        // Saving into a directory that does not exist gives false rather than an exception.
        Assert.False(Excel().ExeSaveAsData(Data(1), "Orders", Path.Combine(dir, "none", "out.xls")));
        Assert.Equal("Item1", Cell(Sheet(saveAs), 2, 0));
        Assert.Equal("Item1", Cell(Sheet(saveAsExp), 2, 0));
    }

    /// <summary>
    /// Runs the export from OnLoad, so it goes through a real Page lifecycle with a live Response.
    /// A null templetPath selects the plain call, which deletes the file afterwards; otherwise the
    /// Exp call runs and keeps the file.
    /// </summary>
    private class DownloadPage : Page
    {
        public IEXCEL excel;
        public string templetPath;
        public bool b_Result;

        protected override void OnLoad(EventArgs e)
        {
            if (templetPath == null)
                b_Result = excel.ExeSaveDataToLocal(this, Data(2), "Orders", true);
            else
                b_Result = excel.ExeSaveDataToLocalExp(this, Data(2), "Orders", false, templetPath);
        }
    }

    private static HttpResponse Download(DownloadPage page)
    {
        HttpResponse response = new HttpResponse(new StringWriter());
        // ProcessRequest drives the page lifecycle, which calls OnLoad and so the export.
        page.ProcessRequest(new HttpContext(new HttpRequest("", "http://localhost/Default.aspx", ""), response));
        Assert.True(page.b_Result);
        Assert.Equal("application/octet-stream", response.ContentType);
        Assert.StartsWith("attachment; filename=\"Orders", response.Headers["Content-Disposition"]);
        return response;
    }

    [Fact]
    public void ExeSaveDataToLocal_SendsTheFileAsAnAttachment()
    {
        IEXCEL excel = Excel();
        Download(new DownloadPage { excel = excel });
        Assert.False(File.Exists(excel.TempPathFile));

        IEXCEL excelExp = Excel(filePath: Path.Combine(dir, "missing.xls"));
        Download(new DownloadPage { excel = excelExp, templetPath = template });
        Assert.True(File.Exists(excelExp.TempPathFile));
    }

    [Fact]
    public void DelTempFile_DeletesTheExport()
    {
        IEXCEL excel = Excel();
        string first = excel.ExecSaveDataToExcel(Data(1), "Orders");
        string second = excel.ExecSaveDataToExcel(Data(1), "Orders");

        // With no argument, the file of the latest export (second) is deleted. Deleting a file
        // that is already gone still returns true.
        Assert.True(excel.DelTempFile());
        Assert.False(File.Exists(second));
        Assert.True(excel.DelTempFile(first));
        Assert.False(File.Exists(first));
        Assert.True(excel.DelTempFile(first));
    }

    [Fact]
    public void LoadXML_ReadsTheTemplateSettings()
    {
        // Values other than the defaults show that FillMode and MaxCount are really parsed;
        // FillMode 1 sets b_FillbyOrder.
        IEXCEL excel = Excel(fillMode: "1", maxCount: "50");
        TempletStruct templet = new TempletStruct();

        Assert.True(templet.LoadXML(excel.XmlPathConfigFile, "Orders"));
        Assert.Equal(buffer, templet.s_TempFileDirPath);
        Assert.True(Directory.Exists(buffer));
        Assert.Equal(template, templet.s_TempletFilePath);
        Assert.Equal(1, templet.n_SheetID);
        Assert.Equal(0, templet.FileHead.n_TableIndex);
        // The Excel position keeps Row then Column as written in the config (1, 2), while
        // DTPosition pairs the table index 0 with column 1.
        Assert.Equal(new System.Drawing.Point(1, 2), templet.FileHead.HeadItems[0].ExlsPosition);
        Assert.Equal(new System.Drawing.Point(0, 1), templet.FileHead.HeadItems[0].DTPosition);
        Assert.Equal(1, templet.FileData.n_TableIndex);
        Assert.Equal(3, templet.FileData.n_ExlsBeginIndex);
        Assert.Equal(50, templet.FileData.n_MaxCount);
        Assert.True(templet.FileData.b_FillbyOrder);
        Assert.Equal(2, templet.FileData.DataItems.Count);
        // The test reads ExcelVersion only after an export has run.
        excel.ExecSaveDataToExcel(Data(1), "Orders");
        Assert.Equal("2003", excel.ExcelVersion);
    }

    [Fact]
    public void LoadXML_FailsOnBadNamesAndConfigs()
    {
        string config = Excel().XmlPathConfigFile;
        TempletStruct templet = new TempletStruct();

        // An empty name, a missing config file, an unknown template name and a config without an
        // Items element each give false. The unknown name is also written to Error.log.
        Assert.False(templet.LoadXML(config, ""));
        Assert.False(templet.LoadXML(Path.Combine(dir, "none.xml"), "Orders"));
        Assert.False(templet.LoadXML(config, "Invoices"));
        Assert.Contains("配置文件中找不到name属性为Invoices的节点!", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log")));
        // Only the Items open and close tags contain "Items", so this renames just that element.
        File.WriteAllText(config, File.ReadAllText(config).Replace("Items", "Rows"));
        Assert.False(templet.LoadXML(config, "Orders"));
    }

    [Fact]
    public void FillMode_OtherThan2FillsByColumnOrder()
    {
        // FillMode 1 ignores the Item mapping and writes the table's columns in order from the
        // first column: Id, Qty, Name land in columns 0, 1, 2.
        ISheet sheet = Sheet(Excel(fillMode: "1").ExecSaveDataToExcel(Data(1), "Orders"));

        Assert.Equal("1", Cell(sheet, 2, 0));
        Assert.Equal("10", Cell(sheet, 2, 1));
        Assert.Equal("Item1", Cell(sheet, 2, 2));
    }

    [Fact]
    public void MaxCount_SpreadsRowsOverCopiesOfTheTemplateSheet()
    {
        // Five rows with MaxCount 2 spread over three sheets holding rows 1–2, 3–4 and 5. Each
        // copy keeps the header, so on the third sheet Item5 is at row 2 and row 3 is empty.
        IWorkbook book = Sheet(Excel(maxCount: "2").ExecSaveDataToExcel(Data(5), "Orders")).Workbook;

        for (int page = 0; page < 3; page++)
        {
            ISheet sheet = book.GetSheetAt(page);
            Assert.Equal("ACME", Cell(sheet, 0, 1));
            Assert.Equal("Item" + (page * 2 + 1), Cell(sheet, 2, 0));
            Assert.Equal(page < 2 ? "Item" + (page * 2 + 2) : null, Cell(sheet, 3, 0));
        }
        Assert.Equal(3, book.NumberOfSheets);
    }

    [Fact]
    public void MissingDataTable_IsWrittenToTheErrorLog()
    {
        DataSet ds = Data(1);
        ds.Tables.Remove("Items");
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log");
        // Deleting the shared log first ensures the message checked below comes from this export.
        File.Delete(log);

        // With the data table missing, the call still returns a non-empty string while logging the
        // failure.
        Assert.NotEqual(string.Empty, Excel().ExecSaveDataToExcel(ds, "Orders"));
        Assert.Contains("保存Excel数据出错!", File.ReadAllText(log));
    }
}
