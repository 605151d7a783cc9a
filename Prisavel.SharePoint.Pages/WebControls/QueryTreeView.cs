/*
 * Makes the TreeView build QueryTreeNode instances whenever it creates nodes itself.
 */
using System.Web.UI.WebControls;
namespace Prisavel.SharePoint.Pages.WebControls
{
    public class QueryTreeView : TreeView
    {
        protected override TreeNode CreateNode()
        {
            return new QueryTreeNode();
        }
    }
}
