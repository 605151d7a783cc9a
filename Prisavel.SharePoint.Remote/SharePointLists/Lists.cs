//------------------------------------------------------------------------------
// Web service client proxy of a SharePoint site's lists.asmx, as web reference code:
// the methods this library calls.
//------------------------------------------------------------------------------
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace Prisavel.SharePoint.Remote.SharePointLists
{
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "ListsSoap", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
	public partial class Lists : SoapHttpClientProtocol
	{
		/// <summary>
		/// Namespace of the SharePoint SOAP services: each SOAPAction is this value followed by the
		/// method name, and requests and responses are both wrapped in it.
		/// </summary>
		private const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

		/// <summary>
		/// The endpoint comes from the settings value; set Url after construction to reach another
		/// site's lists.asmx.
		/// </summary>
		public Lists()
		{
			this.Url = Prisavel.SharePoint.Remote.Properties.Settings.Default.AlvaDor_Migration_SharePoint_SharePointLists_Lists;
		}

		/// <summary>
		/// Every method here follows the same pattern. Invoke sends the arguments in the order
		/// given, as a wrapped, literal body whose element names come from the method's parameters.
		/// Element 0 of the returned array is the result, cast to the return type.
		/// </summary>
		[SoapDocumentMethod(Ns + "GetListCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public XmlNode GetListCollection()
		{
			// A method without parameters still passes an empty array.
			object[] results = this.Invoke("GetListCollection", new object[0]);
			return (XmlNode)results[0];
		}

		[SoapDocumentMethod(Ns + "GetList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public XmlNode GetList(string listName)
		{
			object[] results = this.Invoke("GetList", new object[] { listName });
			return (XmlNode)results[0];
		}

		[SoapDocumentMethod(Ns + "GetListContentTypes", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public XmlNode GetListContentTypes(string listName, string contentTypeId)
		{
			object[] results = this.Invoke("GetListContentTypes", new object[] { listName, contentTypeId });
			return (XmlNode)results[0];
		}

		[SoapDocumentMethod(Ns + "GetListContentType", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public XmlNode GetListContentType(string listName, string contentTypeId)
		{
			object[] results = this.Invoke("GetListContentType", new object[] { listName, contentTypeId });
			return (XmlNode)results[0];
		}

		[SoapDocumentMethod(Ns + "GetListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
		{
			// All seven values are sent positionally, so the array order must match the parameter
			// list exactly.
			object[] results = this.Invoke("GetListItems", new object[] { listName, viewName, query, viewFields, rowLimit, queryOptions, webID });
			return (XmlNode)results[0];
		}

		[SoapDocumentMethod(Ns + "UpdateListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public XmlNode UpdateListItems(string listName, XmlNode updates)
		{
			object[] results = this.Invoke("UpdateListItems", new object[] { listName, updates });
			return (XmlNode)results[0];
		}

		[SoapDocumentMethod(Ns + "CheckInFile", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool CheckInFile(string pageUrl, string comment, string CheckinType)
		{
			// The check-in type is sent as a string, and the result is cast to bool rather than
			// XmlNode.
			object[] results = this.Invoke("CheckInFile", new object[] { pageUrl, comment, CheckinType });
			return (bool)results[0];
		}
	}
}
