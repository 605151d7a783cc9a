// Stand-in for SharePoint: the request module that serves the files of document libraries (GET) and stores
// uploaded ones (PUT) in the site data file. A library that requires check-out keeps an uploaded file checked
// out to the current user until it is checked in.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.SoapServer;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    public class SPRequestModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += delegate { Serve(application.Context); };
        }

        public void Dispose()
        {
        }

        private static void Serve(HttpContext context)
        {
            HttpRequest request = context.Request;
            // Only GET and PUT are handled; SharePoint's module also serves WebDAV verbs such as
            // PROPFIND and DELETE.
            if (request.HttpMethod != "GET" && request.HttpMethod != "PUT")
                return;
            string path = "/" + Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            if (path.Contains("/_") || path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".axd", StringComparison.OrdinalIgnoreCase))
                return;
            SPWeb web = SPContext.Current.Web;
            SPList library = web.Lists.Cast<SPList>().FirstOrDefault(l => l.BaseType == SPBaseType.DocumentLibrary
                && path.StartsWith(l.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
            if (library == null)
                return;

            HttpResponse response = context.Response;
            SPListItem item = Lists.FindFile(web, path);
            if (request.HttpMethod == "GET")
            {
                if (item == null)
                    return;
                // Every file goes out as application/octet-stream, where SharePoint sends a
                // content type that fits the file.
                response.ContentType = "application/octet-stream";
                response.BinaryWrite(item.File.OpenBinary());
            }
            else
            {
                string folder = path.Substring(0, path.LastIndexOf('/'));
                bool folderExists = string.Equals(folder, library.RootFolder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)
                    || library.Items.Cast<SPListItem>().Any(i => i.IsFolder && string.Equals(i.FileRef, folder, StringComparison.OrdinalIgnoreCase));
                if (!folderExists)
                {
                    response.StatusCode = 409;
                    response.Write("The folder " + folder + " does not exist.");
                }
                else
                {
                    response.StatusCode = item == null ? 201 : 200;
                    if (item == null)
                    {
                        item = library.Items.Add();
                        item["FileDirRef"] = folder;
                        item["FileLeafRef"] = path.Substring(folder.Length + 1);
                    }
                    using (MemoryStream content = new MemoryStream())
                    {
                        request.InputStream.CopyTo(content);
                        item.Element.SetElementValue("Content", Convert.ToBase64String(content.ToArray()));
                    }
                    if (Lists.RequiresCheckout(library))
                        item["CheckoutUser"] = web.CurrentUser.ID.ToString(CultureInfo.InvariantCulture);
                    item.Update();
                }
            }
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
