/*
 * Shows a ranked list of the most-requested documents from SharePoint usage analytics tables. The
 * list can be limited to the current user, to the current web or the whole site collection, to a
 * recent span of days and to given file extensions. OnLoad runs GetReportData, which builds SQL
 * with GetQueryText plus a matching parameter set, runs it through GetSqlReader and loads the rows
 * into _data; any exception is kept in _errorMessage instead. Render then either shows that
 * message or turns each row into a link with title, icon and hit-count tooltip, skipping rows it
 * cannot resolve. The settings are shared-personalized and edited through MostViewedEditor.
 */
using System;
using System.Text;
using System.Data;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.SharePoint.Portal;
using System.Reflection;
using System.IO;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.ComponentModel;
using System.Collections.Generic;


namespace Prisavel.SharePoint.WebParts
{
    [XmlRoot(Namespace = "MostViewedWebPart")]
    [Guid("90f69852-4044-4979-8aad-35f177b7b0b3")]
    public class MostViewedWebPart : Microsoft.SharePoint.WebPartPages.WebPart, IWebEditable
    {
        /// <summary>
        /// TopLevelSite filters by the site collection's ID and CurrentSite by the current web's
        /// ID, both in the parameters and in the WHERE clause.
        /// </summary>
        public enum MostViewedScope
        {
            TopLevelSite,
            CurrentSite
        }

        /// <summary>
        /// Set only by OnLoad's catch; when it is non-empty, Render shows it instead of the list.
        /// </summary>
        private string _errorMessage = null;

        /// <summary>
        /// Defaults are ten results, the current web, all users and the last ten days; Extensions
        /// stays null, which means no extension filter.
        /// </summary>
        public MostViewedWebPart()
        {
            ReturnCount = 10;
            Scope = MostViewedScope.CurrentSite;
            IsUserQuery = false;
            SpanDays = 10;
        }

        #region Configuration Properties

        private bool _isUserQuery;
        /// <summary>
        /// Browsable(false) hides these from the standard property grid, so editing goes through
        /// the editor part returned by CreateEditorParts.
        /// </summary>
        [Browsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool IsUserQuery
        {
            get { return _isUserQuery; }
            set { _isUserQuery = value; }
        }

        private int _returnCount;
        [Browsable(false), Personalizable(PersonalizationScope.Shared)]
        public int ReturnCount
        {
            get { return _returnCount; }
            set { _returnCount = value; }
        }

        private int _spanDays;
        [Browsable(false), Personalizable(PersonalizationScope.Shared)]
        public int SpanDays
        {
            get { return _spanDays; }
            set { _spanDays = value; }
        }

        private MostViewedScope _scope;
        [Browsable(false), Personalizable(PersonalizationScope.Shared)]
        public MostViewedScope Scope
        {
            get { return _scope; }
            set { _scope = value; }
        }

        /// <summary>
        /// Each entry is trimmed and given a leading dot, so "pdf" and " pdf" both become ".pdf".
        /// </summary>
        private string[] _extensions;
        [Browsable(false), Personalizable(PersonalizationScope.Shared)]
        public string[] Extensions
        {
            get { return _extensions; }
            set { _extensions = value; }
        }

        #endregion Configuration Properties




        /// <summary>
        /// Loading here rather than in Render lets a single catch handle failures; the full
        /// exception text, stack trace included, becomes the message shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                _data = GetReportData();
            }
            catch (Exception ex)
            {
                _errorMessage = ex.ToString();
            }

            base.OnLoad(e);
        }



        /// <summary>
        /// Outputs the contents of the control to the specified writer.
        /// </summary>
        /// <param name="writer">The writer representing the output stream.</param>
        protected override void Render(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                // Encoding runs before newlines become <br/>, so only the inserted tags reach the
                // page as raw HTML.
                writer.Write(HttpUtility.HtmlEncode(_errorMessage).Replace("\n", "<br/>"));
                return;
            }

            StringBuilder sb = new StringBuilder();

            // {0} is the document URL, {1} the title, {2} the icon path and {3} the tooltip, each
            // filled with an encoded value.
            string rowPattern = @"
                <tr>
					<td class=""ms-propertysheet"" style=""padding-left:1px"">
					    <table cellspacing=""0"" cellpadding=""0"" width=""100%"" border=""0"">
						    <tr>
							    <td valign=""top"" nowrap=""nowrap"" class=""ms-descriptiontext"" width=8px style=""padding-top:5px;"">
								    <a href=""{0}"" title=""{3}"" style=""border:0px"">
                                        <IMG src=""{2}"" width=16px height=16px alt='' style=""border:0px"">&nbsp;
								    </a>
                                </td>
								<td valign=top class=""ms-descriptiontext"" style=""padding-top:7px;padding-left: 3px;"">
							        <a href=""{0}"" title=""{3}"">{1}</a>
								</td>
						    </tr>
					    </table>
					</td>
				</tr>
";
            // {0} is the encoded web part title and {1} the concatenated row markup.
            string containerPattern = @"
<table width=100% cellpadding=0 cellspacing=0 border=0>
	<tr>
		<td nowrap class=""ms-linksectionheader"" style=""padding: 4px;"" width=""100%"">
			<H3 class=""ms-standardheader"">
			    {0}
			</H3>
		</td>
	</tr>
	<tr>
	    <td height=""1px"">
	        <IMG SRC=""/_layouts/images/blank.gif"" width=1 height=1 alt="""">
	   </td>
	</tr>
	<tr>
		<td width=""100%"" style=""padding: 0px 4px 4px 4px;"" colspan=""2"">
			<table cellpadding=""0"" cellspacing=""0"" border=""0"">
				<tr>
					<td valign=""top"" class=""ms-descriptiontext"" style=""padding-top:5px"">
						
					</td>
				</tr> 
				{1}
		    </table>
		</td>
	</tr>
	<tr>
		<td height=""15px""><IMG SRC=""/_layouts/images/blank.gif"" width=1 height=15 alt=""""></td>
	</tr>
</table>
";

            foreach (DataRow row in _data.Rows)
            {
                string docUrl = row["FullUrl"].ToString();

                // HitCount comes from COUNT_BIG, a bigint, hence the cast to long.
                long hitCount = (long)row["HitCount"];

                string hitCountMessage = string.Format("This file has been requested {0} times in the past {1} days.",
                    hitCount, SpanDays);
                Guid webGuid = (Guid)row["WebGuid"];
                string imageSrc = "/_layouts/images/icgen.gif";
                string title = string.Empty;

                try
                {
                    SPSite site = SPControl.GetContextSite(Context);
                    // Each row's web is opened by the GUID stored in the analytics table and
                    // disposed after use.
                    using (SPWeb web = site.OpenWeb(webGuid))
                    {
                        string workDocUrl = docUrl;
                        string workWebUrl = web.ServerRelativeUrl.TrimEnd('/');

                        int index = -1;
                        if (workDocUrl.Length > 7)
                        {
                            workDocUrl = workDocUrl.Remove(0, workDocUrl.IndexOf("://") + 3);
                            index = workDocUrl.IndexOf('/');

                            if (index > -1)
                                workDocUrl = workDocUrl.Substring(index, workDocUrl.Length - index);
                        }

                        // With web URL "/sites/a" the match is at 0 and the path is kept from
                        // there, the form GetListItem is given.
                        if (!String.IsNullOrEmpty(workWebUrl))
                        {
                            index = workDocUrl.IndexOf(workWebUrl, StringComparison.InvariantCultureIgnoreCase);
                        }

                        if (index > -1)
                            workDocUrl = workDocUrl.Substring(index, workDocUrl.Length - index);

                        SPListItem item = web.GetListItem(workDocUrl);
                        // Rows with no list item are left out of the output.
                        if (item == null)
                        {
                            continue;
                        }

                        if (!String.IsNullOrEmpty(item.Title))
                            title = item.Title;

                        // The fallback title is the URL's last segment with %20 turned into spaces
                        // and the extension dropped, e.g. ".../Docs/My%20File.docx" gives "My
                        // File"; "Unknown" is used if no segment remains.
                        if (String.IsNullOrEmpty(title))
                        {
                            string temp = docUrl.Trim(' ', '/').Replace("%20", " ");
                            string[] pieces = temp.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            if (pieces.Length > 0)
                                title = pieces[pieces.Length - 1];

                            if (String.IsNullOrEmpty(title))
                                title = "Unknown";
                            else
                                title = Path.GetFileNameWithoutExtension(title);
                        }

                        // MapToIcon picks an icon file name from the document URL; if it returns
                        // none, the generic icon stays.
                        string iconFileName = SPUtility.MapToIcon(web, docUrl, String.Empty);

                        if (!String.IsNullOrEmpty(iconFileName))
                            imageSrc = "/_layouts/images/" + iconFileName;
                    }
                }
                catch
                {
                    // Any failure while resolving the web or the item drops only that row, so one
                    // bad entry does not stop the rest of the list.
                    continue;
                }

                sb.Append(string.Format(rowPattern,
                    HttpUtility.HtmlAttributeEncode(docUrl),
                    HttpUtility.HtmlEncode(title),
                    HttpUtility.HtmlAttributeEncode(imageSrc),
                    HttpUtility.HtmlAttributeEncode(hitCountMessage)));
            }

            writer.Write(string.Format(containerPattern, HttpUtility.HtmlEncode(this.Title), sb.ToString()));
        }



        /// <summary>
        /// Runs the command on the analytics SQL session that PortalContext keeps in a non-public
        /// AnalyticsSqlSession property, found by reflection. The reader comes from that session's
        /// ExecuteReader(SqlCommand) overload; a result of any other type yields null.
        /// </summary>
        private SqlDataReader GetSqlReader(SqlCommand cmd)
        {
            PortalContext ctx = PortalApplication.GetContext();
            Type contextType = ctx.GetType();
            PropertyInfo sessionProperty = contextType.GetProperty("AnalyticsSqlSession", BindingFlags.NonPublic | BindingFlags.Instance);
            Object session = sessionProperty.GetValue(ctx, null);
            Type sessionType = session.GetType();
            MethodInfo executeReader = sessionType.GetMethod("ExecuteReader", new Type[] { typeof(SqlCommand) });
            return executeReader.Invoke(session, new object[] { cmd }) as SqlDataReader;
        }

        private DataTable _data = null;

        private DataTable GetReportData()
        {
            // A user name is used only when IsUserQuery is on and the page has an identity; an
            // empty name counts as no user.
            string userName = null;
            if (IsUserQuery
                && Page.User != null && Page.User.Identity != null)
                userName = Page.User.Identity.Name;

            DataTable data = null;

            using (SqlCommand command = new SqlCommand())
            {
                SqlDataReader reader = null;

                // The same non-empty user name test drives both the query text and the @UserName
                // parameter, so the ANLUser join and its parameter appear together.
                command.CommandText = GetQueryText(!String.IsNullOrEmpty(userName), ReturnCount, Scope, Extensions);
                command.CommandType = CommandType.Text;
                if (!String.IsNullOrEmpty(userName))
                {
                    SqlParameter paramUserName = new SqlParameter("@UserName", SqlDbType.NVarChar, 50);
                    paramUserName.Value = userName;
                    command.Parameters.Add(paramUserName);
                }

                SqlParameter paramWebGuid = null;
                // The parameter name must match GetQueryText's clause for the same Scope: @WebGuid
                // for CurrentSite, @SiteGuid otherwise.
                if (Scope == MostViewedScope.CurrentSite)
                {
                    paramWebGuid = new SqlParameter("@WebGuid", SqlDbType.UniqueIdentifier);
                    paramWebGuid.Value = SPControl.GetContextWeb(Context).ID;
                }
                else
                {
                    paramWebGuid = new SqlParameter("@SiteGuid", SqlDbType.UniqueIdentifier);
                    paramWebGuid.Value = SPControl.GetContextSite(Context).ID;
                }
                command.Parameters.Add(paramWebGuid);

                SqlParameter paramStartDate = new SqlParameter("@StartDate", SqlDbType.DateTime);
                // Midnight today minus SpanDays; the query keeps only days whose FullDate is after
                // this value.
                paramStartDate.Value = DateTime.Today.Subtract(TimeSpan.FromDays(Convert.ToDouble(SpanDays)));
                command.Parameters.Add(paramStartDate);

                if (Extensions != null)
                {
                    for (int i = 0; i < Extensions.Length; i++)
                    {
                        // The names @Extension0, @Extension1 and so on line up with the indexes
                        // GetQueryText uses for its CHARINDEX tests.
                        SqlParameter paramExtension = new SqlParameter("@Extension" + i, SqlDbType.NVarChar, 260);
                        paramExtension.Value = "." + Extensions[i].Trim();
                        command.Parameters.Add(paramExtension);
                    }
                }

                data = new DataTable();
                data.Locale = CultureInfo.InvariantCulture;

                reader = GetSqlReader(command);

                // The reader is disposed whether or not Load throws; the command itself is
                // disposed by the using block.
                try
                {
                    data.Load(reader);
                    return data;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
            }
        }

        // Construct the SQL query based on web part properties
        private string GetQueryText(bool isUserQuery, int returnCount, MostViewedScope scope, string[] extensions)
        {
            // {0} is the only format placeholder and is filled with returnCount at the end; hits
            // are grouped per resource and ordered by count, so TOP keeps the most-requested.
            string query = @"

SELECT TOP {0} ANLResource.ResourceId AS ResourceId, 
			  ANLResource.DocName AS DocName, 
			  ANLResource.FullUrl AS FullUrl, 
              ANLResource.WebGuid AS WebGuid,
			  COUNT_BIG(*) AS HitCount 
FROM ANLHit 
INNER JOIN ANLResource 
ON ANLHit.ResourceId = ANLResource.ResourceId";

            if (isUserQuery)
            {
                query +=
          @"
INNER JOIN ANLUser
ON ANLHit.UserId = ANLUser.UserId";
            }

            // Pages whose name contains default.aspx are excluded, and only days after @StartDate
            // are counted.
            query +=
  @"
INNER JOIN ANLDay
ON ANLHit.DayId = ANLDay.DayId

WHERE 
ANLResource.DocName Not Like '%default.aspx%' AND
ANLResource.WebGuid <> '00000000-0000-0000-0000-000000000000' AND
ANLResource.SiteGuid <> '00000000-0000-0000-0000-000000000000' AND
ANLDay.FullDate > @StartDate
";

            if (scope == MostViewedScope.CurrentSite)
                query += "AND ANLResource.WebGuid = @WebGuid";
            else
                query += "AND ANLResource.SiteGuid = @SiteGuid";

            if (isUserQuery)
            {
                query +=
@"
AND ANLUser.UserName = @UserName";
            }

            // FileExtensionFilter
            if (extensions != null && 
                extensions.Length > 0)
            {
                // With ["pdf","doc"] this adds AND ((CHARINDEX(@Extension0, ANLResource.DocName) >
                // 0) OR (CHARINDEX(@Extension1, ANLResource.DocName) > 0)), matching the extension
                // anywhere in DocName, not only at its end.
                query += @"
AND (";
                for (int i = 0; i < extensions.Length; i++)
                {
                    if (i != 0)
                        query += " OR ";

                    query += string.Format("(CHARINDEX(@Extension{0}, ANLResource.DocName) > 0)", i);
                }
                query += ") ";
            }

            query +=
@"

GROUP BY ANLResource.ResourceId,
	     ANLResource.DocName,
	     ANLResource.FullUrl,
         ANLResource.WebGuid
	     
ORDER BY HitCount DESC";

            // returnCount is an int, so only digits go into TOP.
            return string.Format(query, returnCount);
        }

        #region IWebEditable Members

        /// <summary>
        /// Supplies the custom editor, whose ID is built from this part's ID.
        /// </summary>
        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            List<EditorPart> editorParts = new List<EditorPart>();
            editorParts.Add(new MostViewedEditor(this.ID));
            return new EditorPartCollection(editorParts);
        }

        /// <summary>
        /// The editor reads and writes this web part's own properties.
        /// </summary>
        object IWebEditable.WebBrowsableObject
        {
            get
            {
                return this;
            }
        }

        #endregion // IWebEditable Members
    }
}
