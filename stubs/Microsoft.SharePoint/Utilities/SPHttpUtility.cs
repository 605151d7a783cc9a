// Stand-in for SharePoint: URL and HTML encoding helpers, and the resource strings the pages ask for.
using System;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string UrlPathEncode(string url, bool allowHashParameter)
        {
            // allowHashParameter is ignored here, while SharePoint encodes # when it is false.
            return HttpUtility.UrlPathEncode(url);
        }
    }
}

namespace Microsoft.SharePoint
{
    public static class SPResource
    {
        public static string GetString(string name, params object[] values)
        {
            switch (name)
            {
                case "InvalidQueryString":
                    return string.Format("Invalid query string. The value of {0} is missing.", values);
                default:
                    return name;
            }
        }
    }
}
