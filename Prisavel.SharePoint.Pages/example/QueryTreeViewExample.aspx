<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Text" %>
<%@ Import Namespace="System.Xml" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Prisavel.SharePoint.Pages.WebControls" %>
<%@ Register TagPrefix="Prisavel" Namespace="Prisavel.SharePoint.Pages.WebControls" Assembly="Prisavel.SharePoint.Pages" %>
<script runat="server">
    // Example of the QueryTreeView control: reads a CAML Where over a list into the tree, shows the nodes' text
    // and writes the CAML back. /_layouts/QueryTreeViewExample.aspx?list=Tasks
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        SPWeb web = SPContext.Current.Web;
        SPList list = web.Lists[Request.QueryString["list"] ?? "Tasks"];
        if (!IsPostBack)
            tboxCaml.Text = "<Where><Or><And><Neq><FieldRef Name='Status' /><Value Type='Choice'>Completed</Value></Neq>"
                + "<Lt><FieldRef Name='DueDate' /><Value Type='DateTime'>2026-12-31T00:00:00Z</Value></Lt></And>"
                + "<Contains><FieldRef Name='Title' /><UserInput /></Contains></Or></Where>";

        XmlDocument caml = new XmlDocument();
        caml.LoadXml(tboxCaml.Text);
        QueryTreeNode where = new QueryTreeNode(QueryTreeNode.QueryNodeType.Where);
        ReadChildren(caml.DocumentElement, where, list.ID, web.ID);
        queryTree.Nodes.Clear();
        queryTree.Nodes.Add(where);
        queryTree.ExpandAll();

        StringBuilder written = new StringBuilder();
        where.WriteXml(written);
        litCaml.Text = Server.HtmlEncode(written.ToString());
    }

    private static void ReadChildren(XmlElement parent, QueryTreeNode node, Guid listId, Guid webId)
    {
        foreach (XmlElement child in parent.ChildNodes.OfType<XmlElement>())
        {
            QueryTreeNode childNode;
            if (child.Name == "And" || child.Name == "Or")
            {
                childNode = new QueryTreeNode(child.Name == "And" ? QueryTreeNode.QueryNodeType.And : QueryTreeNode.QueryNodeType.Or);
                ReadChildren(child, childNode, listId, webId);
            }
            else
                childNode = new QueryTreeNode(child, listId, webId);
            node.ChildNodes.Add(childNode);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Query tree</title></head>
<body>
  <form id="form1" runat="server">
    <h2>CAML</h2>
    <asp:TextBox ID="tboxCaml" runat="server" TextMode="MultiLine" Rows="6" Columns="100" />
    <asp:Button ID="btnRead" runat="server" Text="Read" />
    <h2>Tree</h2>
    <Prisavel:QueryTreeView ID="queryTree" runat="server" EnableViewState="false" />
    <h2>Written back</h2>
    <pre id="writtenCaml"><asp:Literal ID="litCaml" runat="server" /></pre>
  </form>
</body>
</html>
