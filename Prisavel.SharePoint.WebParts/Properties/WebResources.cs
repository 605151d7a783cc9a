using System.Web.UI;

// The scripts, stylesheet and images the web parts and their editors serve through WebResource.axd.
[assembly: WebResource("Prisavel.SharePoint.WebParts.JS.Utility.js", "text/javascript")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.JS.ListQuery.js", "text/javascript")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js", "text/javascript")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.CSS.LibraryNavigation.css", "text/css")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.LibNav_Left.jpg", "image/jpeg")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.LibNav_Mid.jpg", "image/jpeg")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.LibNav_Right.jpg", "image/jpeg")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.LibNav_Over.jpg", "image/jpeg")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.LibNav_SubItem_Mid.jpg", "image/jpeg")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.LibNav_SubItem_Over.jpg", "image/jpeg")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.Add.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.Remove.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.ArrowUp.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.ArrowDown.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.WebParts.Images.Edit.png", "image/png")]
