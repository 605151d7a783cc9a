using System.Web.UI;

// The images the layouts pages serve through WebResource.axd.
[assembly: WebResource("Prisavel.SharePoint.Pages.Images.Add.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.Pages.Images.Edit.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.Pages.Images.Remove.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.Pages.Images.ArrowUp.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.Pages.Images.ArrowDown.png", "image/png")]
[assembly: WebResource("Prisavel.SharePoint.Pages.Images.edit32.png", "image/png")]
