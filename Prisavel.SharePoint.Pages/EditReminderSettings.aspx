<%@ Page Language="C#" Inherits="Prisavel.SharePoint.Pages._EditReminderSettings, Prisavel.SharePoint.Pages" MasterPageFile="~/_layouts/application.master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
  <SharePoint:ScriptLink ID="ScriptLink1" Name="core.js" runat="server" />
  <SharePoint:ScriptLink ID="ScriptLink4" Name="Prisavel/Reminders.js" runat="server" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
  <SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Edit Reminder" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
  <SharePoint:FormattedString ID="FormattedString1" runat="server" FormatText="{0}: Edit Reminder"><asp:HyperLink ID="onetidListEditTitleLink" runat="server" /></SharePoint:FormattedString>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <div style="text-align:right">
    <asp:Button ID="btnOK2" runat="server" Text="OK" CausesValidation="false" OnClick="btnOK_Click" />
    <asp:Button ID="btnCancel2" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnCancel_Click" />
  </div>
  <table class="ms-propertysheet" cellpadding="3" cellspacing="0">
    <tr>
      <td class="ms-formlabel">Name</td>
      <td class="ms-formbody">
        <asp:TextBox ID="tboxName" runat="server" Width="300px" />
        <asp:RequiredFieldValidator ID="rfvName" runat="server" ControlToValidate="tboxName" EnableClientScript="false" ErrorMessage="Enter a name." />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel">Type</td>
      <td class="ms-formbody"><asp:DropDownList ID="ddlType" runat="server" /> Bulk: one mail with all items; Item: one mail per item.</td>
    </tr>
    <tr>
      <td class="ms-formlabel">Recurrence</td>
      <td class="ms-formbody">
        <asp:DropDownList ID="ddlRecurrence" runat="server" AutoPostBack="true" />
        <asp:Label ID="lblDayOfWeek" runat="server" Text="on" /> <asp:DropDownList ID="ddlDayOfWeek" runat="server" />
        <asp:Label ID="lblStartDay" runat="server" Text="on day" /> <asp:TextBox ID="tboxDay" runat="server" Width="30px" />
        <asp:RangeValidator ID="rvDay" runat="server" ControlToValidate="tboxDay" Type="Integer" MinimumValue="1" MaximumValue="31" EnableClientScript="false" ErrorMessage="The day must be between 1 and 31." />
        <asp:Label ID="lblStartHour" runat="server" Text="at hour" /> <asp:TextBox ID="tboxHour" runat="server" Width="30px" />
        <asp:RangeValidator ID="rvHour" runat="server" ControlToValidate="tboxHour" Type="Integer" MinimumValue="0" MaximumValue="23" EnableClientScript="false" ErrorMessage="The hour must be between 0 and 23." />
        <asp:Label ID="lblStartMinute" runat="server" Text="at minute" /> <asp:TextBox ID="tboxMinute" runat="server" Width="30px" />
        <asp:RangeValidator ID="rvMinute" runat="server" ControlToValidate="tboxMinute" Type="Integer" MinimumValue="0" MaximumValue="59" EnableClientScript="false" ErrorMessage="The minute must be between 0 and 59." />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel">View fields</td>
      <td class="ms-formbody">
        <asp:TextBox ID="tboxViewFields" runat="server" TextMode="MultiLine" Rows="3" Width="400px" />
        <asp:Button ID="btnBuildView" runat="server" Text="Build..." CausesValidation="false" /><br />
        Fill from view <asp:DropDownList ID="ddlFillViewFields" runat="server" />
        <asp:Button ID="btnFillViewFields" runat="server" Text="Fill" CausesValidation="false" OnClick="btnFillViewFields_Click" />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel">Query</td>
      <td class="ms-formbody">
        <asp:TextBox ID="tboxQuery" runat="server" TextMode="MultiLine" Rows="4" Width="400px" />
        <asp:Button ID="btnBuildQuery" runat="server" Text="Build..." CausesValidation="false" /><br />
        Fill from view <asp:DropDownList ID="ddlFillQuery" runat="server" />
        <asp:Button ID="btnFillQuery" runat="server" Text="Fill" CausesValidation="false" OnClick="btnFillQuery_Click" />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel">Mail to</td>
      <td class="ms-formbody">
        <asp:TextBox ID="tboxMailTo" runat="server" Width="400px" /> (separate addresses with ;)
        <asp:RequiredFieldValidator ID="rfvMailTo" runat="server" ControlToValidate="tboxMailTo" EnableClientScript="false" ErrorMessage="Enter at least one address." />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel">Subject</td>
      <td class="ms-formbody">
        <asp:TextBox ID="tboxSubject" runat="server" Width="400px" />
        <asp:RequiredFieldValidator ID="rfvSubject" runat="server" ControlToValidate="tboxSubject" EnableClientScript="false" ErrorMessage="Enter a subject." />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel">XSL transform</td>
      <td class="ms-formbody">
        <asp:TextBox ID="tboxXslTransform" runat="server" TextMode="MultiLine" Rows="8" Width="400px" />
        <asp:RequiredFieldValidator ID="rfvXslTransform" runat="server" ControlToValidate="tboxXslTransform" EnableClientScript="false" ErrorMessage="Enter the XSL that renders the mail." />
      </td>
    </tr>
    <tr>
      <td class="ms-formlabel"></td>
      <td class="ms-formbody"><asp:CheckBox ID="cboxSendNoResult" runat="server" Text="Send the reminder even when the query finds no items" /></td>
    </tr>
  </table>
  <div style="text-align:right">
    <asp:Button ID="btnTest" runat="server" Text="Test" CausesValidation="false" OnClick="btnTest_Click" />
    <asp:Button ID="btnOK" runat="server" Text="OK" CausesValidation="false" OnClick="btnOK_Click" />
    <asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnCancel_Click" />
  </div>
  <div class="ms-descriptiontext" id="TestResult"><asp:Literal ID="litTest" runat="server" /></div>
</asp:Content>
