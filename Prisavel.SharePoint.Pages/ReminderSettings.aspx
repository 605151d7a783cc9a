<%@ Page Language="C#" Inherits="Prisavel.SharePoint.Pages._ReminderSettings, Prisavel.SharePoint.Pages" MasterPageFile="~/_layouts/application.master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
  <SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Reminder Settings" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
  <asp:Image ID="Image1" runat="server" ImageUrl="/_layouts/images/itgen.png" AlternateText="" />
  <SharePoint:FormattedString ID="FormattedString1" runat="server" FormatText="{0}: Reminder Settings"><asp:HyperLink ID="onetidListEditTitleLink" runat="server" /></SharePoint:FormattedString>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server">
  The reminders of this list, in their order. Select one to edit, delete or move it.
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <table cellpadding="3" cellspacing="0">
    <tr>
      <td><asp:ListBox ID="lboxReminders" runat="server" Rows="8" Width="300px" /></td>
      <td style="vertical-align:top">
        <asp:ImageButton ID="ibtnAdd" runat="server" AlternateText="Add" ToolTip="Add a reminder" OnClick="ibtnAdd_Click" /><br />
        <asp:ImageButton ID="ibtnEdit" runat="server" AlternateText="Edit" ToolTip="Edit the reminder" OnClick="ibtnEdit_Click" /><br />
        <asp:ImageButton ID="ibtnDelete" runat="server" AlternateText="Delete" ToolTip="Delete the reminder" OnClick="ibtnDelete_Click" /><br />
        <asp:ImageButton ID="ibtnMoveUp" runat="server" AlternateText="Move up" ToolTip="Move the reminder up" OnClick="ibtnMoveUp_Click" /><br />
        <asp:ImageButton ID="ibtnMoveDown" runat="server" AlternateText="Move down" ToolTip="Move the reminder down" OnClick="ibtnMoveDown_Click" />
      </td>
    </tr>
  </table>
</asp:Content>
