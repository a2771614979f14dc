<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="Share.Office" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        DataSet ds = new DataSet();
        DataTable head = ds.Tables.Add("Head");
        head.Columns.Add("Customer");
        head.Rows.Add("ACME Ltd.");
        DataTable items = ds.Tables.Add("Items");
        items.Columns.Add("Item");
        items.Columns.Add("Qty");
        items.Rows.Add("Bolts", "120");
        items.Rows.Add("Nuts", "80");
        items.Rows.Add("Washers", "200");

        IEXCEL excel = new Excel2003(Server.MapPath("Templets.xml"));
        excel.ExeSaveDataToLocalExp(this, ds, "Orders", true, Server.MapPath("Orders.xls"));
    }
</script>
