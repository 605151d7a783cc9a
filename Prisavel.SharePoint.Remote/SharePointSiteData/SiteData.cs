//------------------------------------------------------------------------------
// Web service client proxy of a SharePoint site's sitedata.asmx, as web reference code.
//------------------------------------------------------------------------------
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Prisavel.SharePoint.Remote.SharePointSiteData
{
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "SiteDataSoap", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
	public partial class SiteData : SoapHttpClientProtocol
	{
		/// <summary>
		/// Calls go through the SoapHttpClientProtocol members this class inherits.
		/// </summary>
		public SiteData()
		{
			// The endpoint is read from the settings value on each construction; set Url
			// afterwards to reach another site's sitedata.asmx.
			this.Url = Prisavel.SharePoint.Remote.Properties.Settings.Default.Prisavel_SharePoint_SharePointSiteData_SiteData;
		}
	}
}
