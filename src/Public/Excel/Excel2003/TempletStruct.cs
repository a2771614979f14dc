/*
 * Reads one template's settings from the XML config into public fields that ExeSaveAsDataExp uses.
 * LoadXML takes the temp folder and Excel version from the root element's attributes and finds the
 * child element whose Name attribute matches the template. It then reads that element's workbook
 * path and sheet number, an optional Custom node of header cell mappings, and a required Items
 * node of data settings and column mappings. The two FindNode overloads look up elements by
 * attribute value or by element name, and WriteLog sends config problems to the shared log. Any
 * exception while parsing makes LoadXML return false.
 */
using System.IO;
using System.Xml;
using System.Collections.Generic;
using SS = Share.Statics.Static;
using System;

namespace Share.Office
{
    public class TempletStruct
    {
        public string s_TempFileDirPath;
        public string s_TempletFilePath;
        public string s_Name;
        public int n_SheetID;
        public string s_ExcelVer;
        public ExlsHead FileHead;
        public ExlsData FileData;

        /// <summary>
        /// Returns false for an empty template name, a missing config, a missing Items node or any
        /// exception; fields assigned before a failure keep their new values.
        /// </summary>
        public bool LoadXML(string ConfigXMLPath, string templetName)
        {
            if (string.IsNullOrEmpty(templetName))
                return false;
            if (!File.Exists(ConfigXMLPath))
                return false;
            try
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(ConfigXMLPath);

                this.s_Name = templetName;
                // LocalBuffer and EXCELVersion are required: a missing attribute makes .Value
                // throw, and the outer catch returns false.
                this.s_TempFileDirPath = configDoc.DocumentElement.Attributes["LocalBuffer"].Value;
                // A folder that cannot be created is only logged, and loading continues.
                if (!System.IO.Directory.Exists(s_TempFileDirPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(s_TempFileDirPath);
                    }
                    catch
                    {
                        WriteLog("配置文件出错!", string.Format("不能创建名为{0}的文件目录！", s_TempFileDirPath));
                    } 
                }

                this.s_ExcelVer = configDoc.DocumentElement.Attributes["EXCELVersion"].Value;
                
                // If no element matches, the message is logged and the tempNode.ChildNodes access
                // below throws, so the outer catch returns false.
                XmlNode tempNode = FindNode(configDoc.DocumentElement.ChildNodes, "Name", templetName);
                if (tempNode == null)
                {
                    WriteLog("配置文件出错!", string.Format("配置文件中找不到name属性为{0}的节点!", templetName));
                }

                // FilePath and SheetID fall back together: if either is missing or SheetID is not
                // a number, the path becomes empty and the sheet becomes 1. The File.Exists check
                // in ExeSaveAsDataExp then rejects that empty path unless one is passed in.
                try
                {
                    this.s_TempletFilePath = tempNode.Attributes["FilePath"].Value;
                    this.n_SheetID = Convert.ToInt32(tempNode.Attributes["SheetID"].Value.Trim());
                }
                catch
                {
                    this.s_TempletFilePath = string.Empty;
                    this.n_SheetID = 1;
                }

                // Custom is optional; without it FileHead is null and no header cells are written.
                XmlNode cusNode = FindNode(tempNode.ChildNodes, "Custom");
                if (cusNode == null)
                {
                    WriteLog("配置文件出错!", string.Format("配置文件中找不到名为{0}的节点!", "Custom"));
                    this.FileHead = null;
                }
                else
                {
                    this.FileHead = new ExlsHead();
                    this.FileHead.n_TableIndex = Convert.ToInt32(cusNode.Attributes["DataTableIndex"].Value.Trim());
                    this.FileHead.HeadItems = new List<ExlsHeadMapping>();

                    foreach (XmlNode childCus in cusNode.ChildNodes)
                    {
                        if (childCus.NodeType == XmlNodeType.Element && childCus.Name.Trim() == "Item")
                        {
                            ExlsHeadMapping item = new ExlsHeadMapping();
                            item.ExlsPosition = new System.Drawing.Point(Convert.ToInt32(childCus.Attributes["Row"].Value), Convert.ToInt32(childCus.Attributes["Column"].Value));
                            // Row 0 of the header table is always the source; only the column
                            // comes from the config.
                            item.DTPosition = new System.Drawing.Point(0, Convert.ToInt32(childCus.Attributes["DataColumn"].Value));
                            this.FileHead.HeadItems.Add(item);
                        }
                    }
                }

                XmlNode fdataNode = FindNode(tempNode.ChildNodes, "Items");
                if (fdataNode == null)
                {
                    WriteLog("配置文件出错!", string.Format("配置文件中找不到名为{0}的节点!","Items"));
                    return false;
                }

                this.FileData = new ExlsData();
                this.FileData.n_TableIndex = Convert.ToInt32(fdataNode.Attributes["DataTableIndex"].Value.Trim());
                this.FileData.n_ExlsBeginIndex = Convert.ToInt32(fdataNode.Attributes["BeginRow"].Value.Trim());
                try
                {
                    // A missing or non-numeric MaxCount means 0, which ExeSaveAsDataExp treats as
                    // no paging.
                    this.FileData.n_MaxCount = Convert.ToInt32(fdataNode.Attributes["MaxCount"].Value.Trim());
                }
                catch
                {
                    this.FileData.n_MaxCount = 0;
                }
                // Pagination "1" gives false and any other value gives true; a missing attribute
                // throws and fails the load.
                this.FileData.b_pagination = fdataNode.Attributes["Pagination"].Value.Trim() == "1" ? false : true;
                // FillMode "2" keeps the Item mappings read below. Any other value sets
                // fill-by-order, which makes ExeSaveAsDataExp discard those mappings and number
                // the columns in sequence.
                this.FileData.b_FillbyOrder = fdataNode.Attributes["FillMode"].Value.Trim() == "2" ? false : true;

                this.FileData.DataItems = new List<ExlsDataMapping>();
                foreach (XmlNode childDatas in fdataNode.ChildNodes)
                {
                    if (childDatas.NodeType == XmlNodeType.Element && childDatas.Name.Trim() == "Item")
                    {
                        ExlsDataMapping item = new ExlsDataMapping();
                        item.n_ExlsColIndex = Convert.ToInt32(childDatas.Attributes["Column"].Value.Trim());
                        item.n_TableColIndex = Convert.ToInt32(childDatas.Attributes["DataColumn"].Value.Trim());
                        this.FileData.DataItems.Add(item);
                    }
                }
                return true;
            }
            catch (Exception)
            {                 
                return false;
            } 
        }

        /// <summary>
        /// Non-element nodes such as comments are skipped before the attribute is read. An element
        /// lacking the attribute makes .Value throw, which LoadXML's catch turns into false.
        /// </summary>
        private XmlNode FindNode(XmlNodeList nlist, string NodeAttr, string Value)
        {
            foreach (XmlNode node in nlist)
            {
                if (node.NodeType == XmlNodeType.Element && node.Attributes[NodeAttr].Value == Value)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Returns the first child element with the given name, or null; later elements with the
        /// same name are ignored.
        /// </summary>
        private XmlNode FindNode(XmlNodeList nlist, string NodeName)
        {
            foreach (XmlNode node in nlist)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name.Trim() == NodeName)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// The arguments go to ErrorLog as message then type, the reverse of this method's
        /// parameter order.
        /// </summary>
        private void WriteLog(string type, string Msg)
        {
            SS.WriteLog(new SS.ErrorLog(Msg, type));
        }
    }
}
