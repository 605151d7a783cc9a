<%@ Page Language="C#" Inherits="Microsoft.SharePoint.WebPartPages.WebPartPage, Microsoft.SharePoint" MasterPageFile="~/_catalogs/masterpage/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:PlaceHolder ID="WebPartZone" runat="server" />
</asp:Content>
