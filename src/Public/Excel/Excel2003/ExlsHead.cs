/*
 * Plain data holders that TempletStruct.LoadXML fills from the template config and
 * ExeSaveAsDataExp reads. They carry the header table index and cell mappings, and the data table
 * index, start row, page size, fill mode and column mappings.
 */
using System.Collections.Generic; 


namespace Share.Office
{
    public class ExlsHead
    {
        public int n_TableIndex = 0;
        public List<ExlsHeadMapping> HeadItems;

    }

    public class ExlsData
    {
        public int n_TableIndex = 0;
        public int n_ExlsBeginIndex = 0;
        public int n_MaxCount = 0;
        public bool b_pagination;
        public bool b_FillbyOrder = false;
        public List<ExlsDataMapping> DataItems;

    }

    public class ExlsDataMapping
    {
        /// <summary>
        /// Excel column numbers here are 1-based, while table column indexes are 0-based.
        /// </summary>
        public int n_ExlsColIndex = 0;
        public int n_TableColIndex = 0;
        public ExlsDataMapping() { }
        public ExlsDataMapping(int exsindex,int tableindex)
        {
            n_ExlsColIndex = exsindex;
            n_TableColIndex = tableindex;
        }
    }

    public class ExlsHeadMapping
    {
        /// <summary>
        /// X is the row and Y the column, used directly as Cells[X, Y] for ExlsPosition and as
        /// Rows[X].ItemArray[Y] for DTPosition.
        /// </summary>
        public System.Drawing.Point DTPosition;
        public System.Drawing.Point ExlsPosition;

    }
}
