<%@ Page Language="C#" Inherits="Prisavel.SharePoint.Pages._FieldValueDialog, Prisavel.SharePoint.Pages" MasterPageFile="~/_layouts/dialog.master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
  <SharePoint:ScriptLink ID="ScriptLink1" Name="core.js" runat="server" />
  <SharePoint:ScriptLink ID="ScriptLink2" Name="Prisavel/Reminders.js" runat="server" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogHeaderPageTitle" runat="server">
  <asp:Literal ID="dialogTitle" runat="server" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogImage" runat="server">
  <asp:Image ID="queryBuilderIcon" runat="server" AlternateText="" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogDescription" runat="server">
  <asp:Literal ID="dialogDescription" runat="server" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogBodySection" runat="server">
  <SharePoint:FormDigest ID="FormDigest1" runat="server" />
  <table class="ms-propertysheet" cellpadding="3" cellspacing="0">
    <tr><td class="ms-formlabel">Column</td><td class="ms-formbody"><asp:Label ID="lblColumnName" runat="server" /></td></tr>
    <tr><td class="ms-formlabel">Type</td><td class="ms-formbody"><asp:Label ID="lblColumnType" runat="server" /></td></tr>
    <tr><td class="ms-formlabel">Value</td><td class="ms-formbody"><asp:Panel ID="pnlEditContainer" runat="server" /></td></tr>
  </table>
</asp:Content>
