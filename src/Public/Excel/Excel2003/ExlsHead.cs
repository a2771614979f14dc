using System.Collections.Generic; 


namespace Share.Office
{
    public class ExlsHead
    {
        public int n_TableIndex = 0;
        public List<ExlsHeadHeadMapping> HeadItems;

    }

    public class ExlsData
    {
        public int n_TablIndex = 0;
        public int n_ElsBeginIndex = 0;
        public int n_MaxCount = 0;
        public bool b_pagination;
        public bool b_FillbyOrder = false;
        public List<ExlsDataMapping> DataIems;

    }

    public class ExlsDataMapping
    {
        public int n_ExlsColIndex = 0;
        public int n_TableColIndex = 0;
        public ExlsDataMapping() { }
        public ExlsDataMapping(int exsindex,int tableindex)
        {
            n_ExlsColIndex = exsindex;
            n_TableColIndex = tableindex;
        }
    }

    public class ExlsHeadHeadMapping
    {
        public System.Drawing.Point DTPosition;
        public System.Drawing.Point ExlsPosition;

    }
}
