/*
 * Fills an Excel workbook from a DataSet using a template described in an XML config, saves it,
 * and can send it to a web page as a download. ExeSaveAsDataExp does the core work.
 * TempletStruct.LoadXML reads the named template's settings into templetInfo, and Excel is started
 * through COM. The template sheet is then copied into a new workbook, header cells and data rows
 * are written, and the workbook is saved. The Exec and ExeSave wrappers call it with empty or
 * given paths, and the download methods call it and then stream the saved file. The last output
 * path is kept in TempPathFile, which DelTempFile() removes.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using Excel;
using System.IO;
using System.Web;
using SContext = System.Web.HttpContext;
using SS = Share.Statics.Static;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Security.Cryptography;

namespace Share.Office
{
    public class Excel2003 : IEXCEL
    {
        /// <summary>
        /// Path of the XML config that LoadXML reads again on every save.
        /// </summary>
        private string str_XmlPath;
        /// <summary>
        /// Path of the last saved workbook; the ExecSaveDataToExcel methods return it and
        /// DelTempFile() deletes it by default.
        /// </summary>
        private string str_tempPathFile;
        private TempletStruct templetInfo = new TempletStruct();
        /// <summary>
        /// Only the ExcelVersion setter writes this; the getter reads the version from the loaded
        /// template instead.
        /// </summary>
        private string str_ExcelVer;
        public string XmlPathConfigFile
        {
            get
            {
                return str_XmlPath;
            }

            set
            {
                str_XmlPath = value;
            }
        }
        public string TempPathFile
        {
            get
            {
                return str_tempPathFile;
            }

            set
            {
                str_tempPathFile = value;
            }
        }
        public string ExcelVersion
        {
            get
            {
                if (templetInfo == null)
                    return string.Empty;
                else
                    return templetInfo.s_ExcelVer;
            }
            set
            {
                str_ExcelVer = value;
            }
        }
        /// <summary>
        /// Reads and writes the template workbook path in templetInfo, but ExeSaveAsDataExp reloads
        /// that path from the config on each call, so a value set here is replaced unless it is
        /// also passed as templetFilePath.
        /// </summary>
        public string FilePath
        {
            get
            {
                return templetInfo.s_TempletFilePath;
            }
            set
            {
                templetInfo.s_TempletFilePath = value;
            }
        }

        /// <summary>
        /// The chained this() call first sets all string fields to empty.
        /// </summary>
        public Excel2003(string xmlPath): this()
        {
            this.XmlPathConfigFile = xmlPath;
        }

        public Excel2003()
        {
            str_XmlPath = string.Empty;
            str_tempPathFile = string.Empty;
            str_ExcelVer = string.Empty;
        } 
        /// <summary>
        /// Saves to an auto-named workbook in the config's LocalBuffer folder and returns its path,
        /// or empty if loading or saving failed.
        /// </summary>
        public string ExecSaveDataToExcel(DataSet dsData,string templetName)
        {
            if (ExeSaveAsDataExp(dsData, templetName,string.Empty,string.Empty))
                return this.str_tempPathFile;
            else
                return string.Empty; 
        }

        /// <summary>
        /// Same as ExecSaveDataToExcel, except a non-empty filePath replaces the template workbook
        /// path read from the config.
        /// </summary>
        public string ExecSaveDataToExcelExp(DataSet dsData, string templetName, string filePath)
        {
            if (ExeSaveAsDataExp(dsData, templetName, string.Empty, filePath))
                return this.str_tempPathFile;
            else
                return string.Empty; 
        }

        public bool DelTempFile()
        {
            return this.DelTempFile(this.TempPathFile);
        }

        /// <summary>
        /// A file that is already absent counts as deleted; any exception from File.Delete gives
        /// false.
        /// </summary>
        public bool DelTempFile(string tempFile)
        {
            if (!File.Exists(tempFile))
                return true;
            try
            {
                File.Delete(tempFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ExeSaveAsData(System.Data.DataSet dsData, string templetName, string saveAs)
        {
            return this.ExeSaveAsDataExp(dsData, templetName, saveAs, string.Empty);
        }

        public bool ExeSaveAsDataExp(DataSet dsData,string templetName,string saveAs,string templetFilePath)
        {
            // Template settings are loaded before Excel starts, so a missing config, an empty
            // template name or a missing Items node ends the call here.
            if (!this.templetInfo.LoadXML(str_XmlPath,templetName))
                return false;
            this.TempPathFile = templetName;

            // Process lists taken just before and just after creating the Excel COM object let the
            // finally block pick out the EXCEL process this call started: one present in psApp but
            // not in psOther.
            Process[] psOther = Process.GetProcesses();
            Excel.Application app
                = new Excel.ApplicationClass();
            Process[] psApp = Process.GetProcesses();

            if (!string.IsNullOrEmpty(templetFilePath))
                this.templetInfo.s_TempletFilePath = templetFilePath;

            // Excel is quit and released here by hand because the try/finally below has not begun
            // yet.
            if (!File.Exists(this.templetInfo.s_TempletFilePath))
            {
                app.Quit();
                Marshal.ReleaseComObject(app);
                return false;
            }

            Excel.Workbook srcwb =  app.Workbooks.Open(templetInfo.s_TempletFilePath);
            Excel.Workbook destwb = app.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
            Excel.Worksheet destSheet = (Excel.Worksheet)destwb.Sheets[1];
            Excel.Worksheet srcSheet = (Excel.Worksheet)srcwb.Sheets[this.templetInfo.n_SheetID];
            // The template sheet is copied in front of the blank default sheet, and that blank is
            // then deleted. This leaves the template copy as the new workbook's only sheet, so the
            // opened template workbook is never saved.
            srcSheet.Copy(destSheet, System.Type.Missing);
            destSheet.Delete();
         
            Excel.Worksheet activeSheet = (Excel.Worksheet)destwb.ActiveSheet;

              
            try
            {
              // Header errors and data errors are each logged and swallowed. The workbook is still
              // saved and the method returns true with whatever cells were filled.
              try
              {
                  //datasource
                  if (templetInfo.FileHead != null)
                  {
                      // All header values come from one row: LoadXML sets DTPosition.X to 0. Each
                      // item copies row 0, column DTPosition.Y of this table into cell
                      // (ExlsPosition.X, ExlsPosition.Y).
                      DataTable dtDataFill=dsData.Tables[templetInfo.FileHead.n_TableIndex];
                      //common head
                      foreach (ExlsHeadMapping head in this.templetInfo.FileHead.HeadItems)
                      {
                          activeSheet.Cells[head.ExlsPosition.X, head.ExlsPosition.Y] = dtDataFill.Rows[head.DTPosition.X].ItemArray[head.DTPosition.Y].ToString();
                      }
                  }
              }
              catch (Exception ex)
              {
                  SS.WriteLog(new SS.ErrorLog(ex.ToString(), "保存Excel数据表头出错!"));
              }
             
                //data
              try
              {
                  DataTable dtData = dsData.Tables[this.templetInfo.FileData.n_TableIndex];
                  // Fill-by-order replaces the configured mappings, sending table column i to
                  // Excel column i+1; a 3-column table gives (1,0), (2,1), (3,2).
                  if (this.templetInfo.FileData.b_FillbyOrder)
                  {
                      this.templetInfo.FileData.DataItems.Clear();
                      for (int i = 0; i < dtData.Columns.Count; i++)
                      {
                          this.templetInfo.FileData.DataItems.Add(new ExlsDataMapping(i + 1, i));
                      }
                  }

                   // MaxCount 0 writes every row onto the single sheet, starting at BeginRow.
                   if(this.templetInfo.FileData.n_MaxCount ==0)//without pagination
                   {
                       int n_row = this.templetInfo.FileData.n_ExlsBeginIndex;
                       for (int i = 0; i < dtData.Rows.Count; i++)
                       {
                           foreach (ExlsDataMapping map in this.templetInfo.FileData.DataItems)
                           {
                               activeSheet.Cells[n_row + i, map.n_ExlsColIndex] = dtData.Rows[i].ItemArray[map.n_TableColIndex].ToString();
                           }
                       }
                   }
                   else
                   {
                       // Counts the extra sheets needed beyond the first. With 25 rows and
                       // MaxCount 10, (25-1)/10 = 2 copies, making 3 sheets. With 0 rows, -1/10
                       // truncates to 0 copies.
                       int countSheet = (dtData.Rows.Count - 1) / this.templetInfo.FileData.n_MaxCount;
                       for (int i = 0; i < countSheet; i++)
                       {
                           // Each copy is placed after the current sheet and becomes the new
                           // current one. The header was written before copying, so every copy
                           // carries the header cells.
                           activeSheet.Copy(System.Type.Missing, activeSheet);
                           activeSheet = (Excel.Worksheet)activeSheet.Next;
                       }

                       int n_row = this.templetInfo.FileData.n_ExlsBeginIndex;
                       for (int i = 0; i < dtData.Rows.Count; i++)
                       {
                           // Row i goes to sheet i/MaxCount+1 at offset i%MaxCount; with MaxCount
                           // 10, row 23 lands on sheet 3 at Excel row BeginRow+3.
                           activeSheet = (Excel.Worksheet)destwb.Sheets[i / this.templetInfo.FileData.n_MaxCount + 1];
                           int n = i % this.templetInfo.FileData.n_MaxCount;
                           foreach (ExlsDataMapping map in this.templetInfo.FileData.DataItems)
                           {
                               activeSheet.Cells[n_row + n, map.n_ExlsColIndex] = dtData.Rows[i].ItemArray[map.n_TableColIndex].ToString();
                           }
                       }

                   }
              }
              catch(Exception ex)
              {
                  SS.WriteLog(new SS.ErrorLog(ex.ToString(), "保存Excel数据出错!"));
              }
                
                if (string.IsNullOrEmpty(saveAs))
                {
                    // ToFileTime gives a 100-nanosecond tick count, so the name is the template
                    // name followed by the current tick count and .xls.
                    saveAs = System.IO.Path.Combine(this.templetInfo.s_TempFileDirPath, this.templetInfo.s_Name + System.DateTime.Now.ToFileTime().ToString() + ".xls");
                    this.str_tempPathFile = saveAs;
                }
               destwb.SaveAs(saveAs, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Excel.XlSaveAsAccessMode.xlExclusive, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
            }
            catch (Exception ex)
            {
                SS.WriteLog(new SS.ErrorLog(ex.ToString(), "操作Excel程序出错!"));
                return false;
            }
            finally
            {
                // COM references are released from the sheets up through the workbooks to the
                // application, which is quit first; GC.Collect then runs.
                if (null != activeSheet)
                    Marshal.ReleaseComObject(activeSheet);

                if (null != destSheet)
                    Marshal.ReleaseComObject(destSheet);

                if (null != srcSheet)
                    Marshal.ReleaseComObject(srcSheet);

                if (null != destwb)
                    Marshal.ReleaseComObject(destwb);

                if (null != srcwb)
                    Marshal.ReleaseComObject(srcwb);
                if (null != app)
                {
                    app.Quit();
                    Marshal.ReleaseComObject(app);
                }
                GC.Collect();

                // Any EXCEL process still running that appeared between the two earlier snapshots
                // is killed, so an instance started by this call does not linger.
                Process[] ps = Process.GetProcesses();
                foreach (Process p in ps)
                {
                    if (p.ProcessName.ToUpper().Trim() == "EXCEL" && !Array.Exists(psOther, o => o.Id == p.Id) && Array.Exists(psApp, o => o.Id == p.Id))
                        p.Kill();
                }
            }
            // Reached only when the save succeeded; header or data fill errors on their own do not
            // make this false.
            return true;
        }


        public bool ExeSaveDataToLocal(Page downLoadPage, DataSet dsdata, string templetName, bool bdelAfter)
        {
            return this.ExeSaveDataToLocalExp(downLoadPage, dsdata, templetName, bdelAfter, string.Empty);
        }

        /// <summary>
        /// Builds the workbook through ExecSaveDataToExcelExp, then sends it in the page's response
        /// as an attachment; false means the build or the send failed.
        /// </summary>
        public bool ExeSaveDataToLocalExp(Page downLoadPage, DataSet dsData, string templetName, bool bdelAfter,string filePath)
        {
            string tempFilePath = this.ExecSaveDataToExcelExp(dsData,templetName,filePath);
            if (string.IsNullOrEmpty(tempFilePath))
                return false;
            try
            {
                // The whole file is read into memory and the stream closed before the optional
                // delete, so deleting does not affect the bytes sent.
                FileStream fs = new System.IO.FileStream(tempFilePath, FileMode.Open);
                SContext currentContext = new SContext(downLoadPage.Request, downLoadPage.Response);
                long fileLength = fs.Length;

                currentContext.Response.ContentType = "application/octet-stream";
                // The file name is URL-encoded as UTF-8 so that non-ASCII template names survive
                // inside the header.
                currentContext.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + HttpUtility.UrlEncode(System.IO.Path.GetFileName(tempFilePath), System.Text.Encoding.UTF8) + "\"");
                currentContext.Response.AddHeader("Content-Length", fileLength.ToString());
                byte[] buffer = new Byte[fileLength];        //Allocating Buffer
                fs.Read(buffer, 0, (int)fileLength);          //Reads the data from file into the Buffer
                fs.Close();

                if (bdelAfter)
                {      
                    try
                    {
                        this.DelTempFile(tempFilePath);
                    }
                    catch (Exception ex)
                    {
                        SS.WriteLog(new SS.ErrorLog(ex.ToString(), "删除文件出错!"));
                    }
                }
                currentContext.Response.BinaryWrite(buffer);
                currentContext.Response.End();
                return true;
            }
            catch (Exception ex)
            {
                SS.WriteLog(new SS.ErrorLog(ex.ToString(), "下载文件时出错!"));
                return false; 
            }
        }


    }
     
}
