/*
 * Declares the contract for filling a DataSet into a template named in an XML config, then
 * returning the file's path, saving it elsewhere, sending it through a web Page or deleting the
 * temporary copy.
 */
using System.Data;
using System.Web.UI;

namespace Share.Office
{
    public interface IEXCEL
    {
        string XmlPathConfigFile { get; set; }
        string TempPathFile { get; set; }
        string ExcelVersion { get; set; }
        string FilePath { get; set; }
        string ExecSaveDataToExcel(DataSet dsData, string templetName);
        /// <summary>
        /// In the tests, filePath replaces the template path set in the config.
        /// </summary>
        string ExecSaveDataToExcelExp(DataSet dsData, string templetName, string filePath);
        bool DelTempFile();
        bool DelTempFile(string tempFile);
        bool ExeSaveAsData(DataSet dsData, string templetName, string saveAs);
        bool ExeSaveAsDataExp(DataSet dsData, string templetName, string saveAs, string templetFilePath);
        bool ExeSaveDataToLocal(Page downLoadPage, DataSet dsdata, string templetName, bool bdelAfter);
        bool ExeSaveDataToLocalExp(Page downLoadPage, DataSet dsData, string templetName, bool bdelAfter, string filePath);
    }
}
