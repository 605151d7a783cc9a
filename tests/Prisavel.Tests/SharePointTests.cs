/*
 * Runs the SharePoint-side code in process against the object model over the tests' data file,
 * without the site process, since this class is not in the "site" collection. Each test that needs
 * sample data calls SampleSite.Reset itself, and some read or rewrite the XML directly to set up
 * or check state. The tests cover the feature receiver that registers a daily job, CAML query
 * execution, XSLT rendering, list URL building, and the server URL's handling of default ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prisavel.SharePoint;
using Prisavel.SharePoint.Jobs;
using Xunit;

namespace Prisavel.Tests
{
    public class SharePointTests
    {
        [Fact]
        public void AdFeatureRegistersOneDailyJobThatLogsTheMissingDomainAndDeactivationRemovesIt()
        {
            SampleSite.Reset();
            AdUserInfoUpdateFeatureReceiver receiver = new AdUserInfoUpdateFeatureReceiver();
            // Activating twice must still leave a single job, so a second activation does not add
            // a duplicate.
            receiver.FeatureActivated(SampleSite.OnWebApplication());
            receiver.FeatureActivated(SampleSite.OnWebApplication());

            XElement job = Assert.Single(SampleSite.JobsIn("AD User Info Update Job").Elements());
            Assert.Equal("AD User Info Update Job", (string)job.Attribute("Title"));
            XElement schedule = job.Element("Schedule");
            Assert.Equal("SPDailySchedule", (string)schedule.Attribute("Type"));
            // The daily schedule window runs from hour 1 to hour 3.
            Assert.Equal(1, (int)schedule.Attribute("BeginHour"));
            Assert.Equal(3, (int)schedule.Attribute("EndHour"));

            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "AD User Info Update Job.log");
            // The log is deleted first, so the later assertion reads only this run's output.
            File.Delete(log);
            SPJobDefinition stored = Assert.Single(SampleSite.WebApplication().JobDefinitions.Cast<SPJobDefinition>());
            Assert.IsType<AdUserInfoUpdateJobDefinition>(stored);
            // Run directly with a new id, the job must log "Domain not found." in the test
            // environment.
            stored.Execute(Guid.NewGuid());
            Assert.Contains("Domain not found.", File.ReadAllText(log));

            // Deactivation must remove the job from the stored data.
            receiver.FeatureDeactivating(SampleSite.OnWebApplication());
            Assert.Empty(SampleSite.JobsIn("AD User Info Update Job").Elements());
        }

        [Fact]
        public void ExecuteQueryFiltersOrdersAndLimitsTheListItems()
        {
            SPList tasks = SampleSite.Reset().Lists["Tasks"];
            // The query excludes completed tasks and tasks with no due date, then sorts by due
            // date descending; two tasks remain, and "Order supplies" comes first, so its due date
            // is the later one.
            string query = "<Where><And><Neq><FieldRef Name='Status' /><Value Type='Choice'>Completed</Value></Neq>"
                + "<IsNotNull><FieldRef Name='DueDate' /></IsNotNull></And></Where><OrderBy><FieldRef Name='DueDate' Ascending='FALSE' /></OrderBy>";
            SPListItemCollection items = PrisavelUtility.ExecuteQuery(tasks, query, "<FieldRef Name='Title' />", 10);
            Assert.Equal(new[] { "Order supplies", "Write the report" }, items.Cast<SPListItem>().Select(i => i.Title));

            // A null query and view fields with a limit of 0 return all four tasks; a limit of 2
            // returns two.
            Assert.Equal(4, PrisavelUtility.ExecuteQuery(tasks, null, null, 0).Count);
            Assert.Equal(2, PrisavelUtility.ExecuteQuery(tasks, null, null, 2).Count);
        }

        [Fact]
        public void RenderHtmlTransformsTheXmlWithTheArguments()
        {
            XsltArgumentList args = new XsltArgumentList();
            args.AddParam("siteUrl", string.Empty, "http://127.0.0.1:8080");
            // The siteUrl parameter fills the href through an attribute value template, and
            // count(//row) gives 2 for the two rows.
            string xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:param name='siteUrl' />"
                + "<xsl:template match='/'><a href='{$siteUrl}'><xsl:value-of select='count(//row)' /></a></xsl:template></xsl:stylesheet>";
            // The transform output must come back inside an html root element.
            Assert.Equal("<html><a href=\"http://127.0.0.1:8080\">2</a></html>", PrisavelUtility.RenderHtml("<rows><row /><row /></rows>", args, xsl));
        }

        [Fact]
        public void FullListUrlsPointAtTheListAndThePeoplePageForUsers()
        {
            SPWeb web = SampleSite.Reset();
            string defaultViewUrl, imageUrl, url, editFormUrl, siteUrl;
            // The URLs are built from the web's address and the list's root folder; the image URL
            // points at the generic list icon.
            PrisavelUtility.GetFullListUrls(web.Lists["Tasks"], out defaultViewUrl, out imageUrl, out url, out editFormUrl, out siteUrl);
            Assert.Equal("http://127.0.0.1:8080/Lists/Tasks/AllItems.aspx", defaultViewUrl);
            Assert.Equal("http://127.0.0.1:8080/Lists/Tasks", url);
            Assert.Equal("http://127.0.0.1:8080/Lists/Tasks/EditForm.aspx", editFormUrl);
            Assert.Equal("http://127.0.0.1:8080", siteUrl);
            Assert.Equal("http://127.0.0.1:8080/_layouts/images/itgen.png", imageUrl);

            // This overload takes the site and web explicitly; the space in the library name is
            // percent-encoded, and the library's forms sit under /Forms.
            PrisavelUtility.GetFullListUrls(web.Site, web, web.Lists["Shared Documents"], out defaultViewUrl, out imageUrl, out url, out editFormUrl, out siteUrl);
            Assert.Equal("http://127.0.0.1:8080/Shared%20Documents", url);
            Assert.Equal("http://127.0.0.1:8080/Shared%20Documents/Forms/EditForm.aspx", editFormUrl);

            PrisavelUtility.GetFullListUrls(web.SiteUserInfoList, out defaultViewUrl, out imageUrl, out url, out editFormUrl, out siteUrl);
            // The user information list's default view is the people page, not a list view.
            Assert.Equal("http://127.0.0.1:8080/_layouts/people.aspx", defaultViewUrl);
        }

        [Fact]
        public void ServerUrlLeavesOutDefaultPorts()
        {
            // Port 8080 is not the default for http, so it stays in the URL.
            Assert.Equal("http://127.0.0.1:8080", PrisavelUtility.GetServerUrl(SampleSite.Reset().Site));

            XDocument data = XDocument.Load(SampleSite.DataFile);
            // The stored web application URL is changed to https on port 443, so a fresh lookup
            // must return it without ":443".
            data.Root.Element("WebApplication").SetAttributeValue("Url", "https://intranet.example.com:443");
            data.Save(SampleSite.DataFile);
            Assert.Equal("https://intranet.example.com", PrisavelUtility.GetServerUrl(SampleSite.WebApplication().Sites.Cast<SPSite>().First()));
        }
    }
}
