/*
 * Drives the site's web parts over HTTP with WebForm, as a browser would. Tests view the home
 * page, open a part's editor with ?edit= and the part id, and post editor and search forms. They
 * then check the rendered part text and the properties the site saved in the data file. The
 * constructor resets that file for each test, and StoredPart and StoredProperty read a part's
 * saved properties directly from it.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Prisavel.Tests
{
    [Collection("site")]
    public class WebPartTests
    {
        public WebPartTests()
        {
            SampleSite.Reset();
        }

        /// <summary>
        /// First throws if no stored web part has that ID.
        /// </summary>
        private static XElement StoredPart(string id)
        {
            return XDocument.Load(SampleSite.DataFile).Descendants("WebPart").First(p => (string)p.Attribute("ID") == id);
        }

        private static string StoredProperty(string id, string name)
        {
            // Returns the value of the first Property element with that name, or null when the
            // part has none.
            return StoredPart(id).Elements("Property").Where(p => (string)p.Attribute("Name") == name).Select(p => p.Value).FirstOrDefault();
        }

        [Fact]
        public void LibraryNavigationShowsAMenuPerLinkWithItsItems()
        {
            // The raw HTML is checked: documents link to their file URL, tasks link to their
            // display form by ID, and task 3 must not be linked.
            string part = WebForm.Get("/").Html;
            Assert.Contains("<a href=\"" + RunningSite.Url("/Shared%20Documents/Handbook.txt") + "\">", part);
            Assert.Contains("<a href=\"http://127.0.0.1:8080/Lists/Tasks/DispForm.aspx?ID=2\">", part);
            Assert.DoesNotContain("DispForm.aspx?ID=3\"", part);
            // Each menu heading navigates to the list's default view through the client-side
            // LPNW_NavigateTo call.
            Assert.Contains("LPNW_NavigateTo('" + RunningSite.Url("/Lists/Tasks/AllItems.aspx") + "')", part);

            // an item's title is text, not markup
            SampleSite.Store(data => data.Descendants("Item").Elements("Title").First(t => t.Value == "Write the report").Value = "Order sizes <S> and <M>");
            // Part decodes entities after stripping tags, so the literal title survives only if
            // the site escaped it; emitted as markup, "<S>" and "<M>" would be stripped as tags.
            Assert.Contains("Order sizes <S> and <M>", WebForm.Get("/").Part("libraryNavigation"));
        }

        [Fact]
        public void LibraryNavigationEditorRoundTripsTheLinksAndAMissingListShowsItsError()
        {
            WebForm edit = WebForm.Get("/?edit=libraryNavigation");
            // The editor's field ending in lnwpEditorViewState carries the links configuration as
            // XML.
            Assert.Contains("listUrl=\"/Shared Documents\"", edit["lnwpEditorViewState"]);
            // Two links replace the configuration: one to /Pages whose title has an apostrophe,
            // and one to /Archive, which the site does not have.
            edit["lnwpEditorViewState"] = "<Links><LibNavLink title=\"Ann's pages\" listUrl=\"/Pages\" displayField=\"Title\" /><LibNavLink title=\"Gone\" listUrl=\"/Archive\" /></Links>";
            WebForm page = edit.Click("EditorOk");
            Assert.Contains(",0,-8,'Ann\\u0027s pages');", page.Html);
            string part = page.Part("libraryNavigation");
            // The new /Pages link shows its pages, the old Shared Documents link is gone, and the
            // missing list shows its error inside the part.
            Assert.Contains("Holiday schedule", part);
            Assert.DoesNotContain("Handbook", part);
            Assert.Contains("List /Archive could not be found.", part);
            // The saved configuration still keeps the link to the missing list.
            Assert.Contains("/Archive", StoredProperty("libraryNavigation", "LinksConfiguration"));
        }

        [Fact]
        public void PagesNavigationGroupsThePagesByContentSource()
        {
            SampleSite.Store(data => data.Descendants("WebPart").First(p => (string)p.Attribute("ID") == "pagesNavigation").SetAttributeValue("Title", "Pages <A-Z>"));
            string part = WebForm.Get("/").Part("pagesNavigation");
            // The pattern fixes the order of the texts in the part: the group headings News and
            // Policies, the title with its angle brackets shown as text, then the three pages;
            // ".*" allows other text in between.
            Assert.Matches("News .*Policies .*Pages <A-Z> .*Holiday schedule .*Welcome .*Travel policy", part);
        }

        [Fact]
        public void ListQuerySearchHandsTheQueryToTheResults()
        {
            // the results part has no editor parts: ?edit= of it shows the page as usual, and the site keeps answering
            Assert.DoesNotContain("EditorZone", WebForm.Get("/?edit=listQueryResults").Html);
            WebForm page = WebForm.Get("/");
            Assert.DoesNotContain("Write the report", page.Part("listQueryResults"));
            // The search inputs are addressed by the end of their generated names: a choice at
            // index 0 and a text box at index 1.
            page["editControl_0_spRenderControl$choice"] = "In Progress";
            page["editControl_1_spRenderControl$text"] = "report";
            // Name takes the first name in the page that ends in "$btnSearch"; the weather button
            // is addressed later by its longer suffix.
            WebForm found = page.Click("btnSearch");
            string results = found.Part("listQueryResults");
            // The results begin with a header naming the Title, Status and Due Date columns.
            Assert.Contains("Title Status Due Date", results);
            Assert.Contains("Write the report", results);
            Assert.DoesNotContain("Order supplies", results);

            // a later postback keeps the results
            Assert.Contains("Write the report", found.Click("weather$btnSearch").Part("listQueryResults"));
        }

        [Fact]
        public void ListQueryInputLeftEmptyMatchesEveryItem()
        {
            WebForm page = WebForm.Get("/");
            // The text input is left empty, so any title matches and only the status filters the
            // tasks.
            page["editControl_0_spRenderControl$choice"] = "Not Started";
            string results = page.Click("btnSearch").Part("listQueryResults");
            Assert.Contains("Order supplies", results);
            Assert.Contains("Review the budget", results);
            Assert.DoesNotContain("Write the report", results);
        }

        [Fact]
        public void ListQueryEditorRoundTripsItsSettings()
        {
            WebForm edit = WebForm.Get("/?edit=listQuery");
            // The editor shows the list /Tasks and a page size of 20.
            Assert.Equal("/Tasks", edit["tboxList"]);
            Assert.Equal("20", edit["tboxPageSize"]);
            // This query has a single UserInput, so after saving, the search form offers only the
            // input at index 0.
            edit["tboxQuery"] = "<Where><Contains><FieldRef Name=\"Title\" /><UserInput /></Contains></Where>";
            edit["tboxPageSize"] = "1";
            WebForm page = edit.Click("EditorOk");
            Assert.Equal("1", StoredProperty("listQuery", "PageSize"));
            Assert.False(page.Has("editControl_1_spRenderControl$text"));
            // Both "Write the report" and "Order supplies" contain "e", but with a page size of 1
            // only one row is shown, and it must be "Write the report".
            page["editControl_0_spRenderControl$text"] = "e";
            string results = page.Click("btnSearch").Part("listQueryResults");
            Assert.Contains("Write the report", results);
            Assert.DoesNotContain("Order supplies", results);
        }

        [Fact]
        public void MostViewedShowsTheAnalyticsDatabaseErrorAndItsEditorRoundTrips()
        {
            // The part must show a SqlException message rather than a list of pages.
            Assert.Contains("SqlException", WebForm.Get("/").Part("mostViewed"));
            WebForm edit = WebForm.Get("/?edit=mostViewed");
            // The return count shows the default of 10; select fields post their option's value
            // attribute.
            Assert.Equal("10", edit["ddlReturnCount"]);
            edit["ddlReturnCount"] = "5";
            edit["ddlScope"] = "TopLevelSite";
            // The extensions are typed with a space, and the read-back comparison removes spaces,
            // so either spacing that the site stores passes.
            edit["tboxExtensions"] = "docx, pdf";
            edit.Click("EditorOk");
            Assert.Equal("5", StoredProperty("mostViewed", "ReturnCount"));
            Assert.Equal("TopLevelSite", StoredProperty("mostViewed", "Scope"));
            WebForm again = WebForm.Get("/?edit=mostViewed");
            Assert.Equal("5", again["ddlReturnCount"]);
            Assert.Equal("docx,pdf", again["tboxExtensions"].Replace(" ", string.Empty));
        }

        [Fact]
        public void WeatherShowsTheUsersForecastThenASearchedPlaceOrThatItCannotBeFound()
        {
            WebForm page = WebForm.Get("/");
            // The first render shows the forecast for the user's place without the not-found
            // message.
            Assert.Contains("New York, NY Now 38°F, Partly Cloudy", page.Part("weather"));
            Assert.DoesNotContain("Location could not be found.", page.Part("weather"));

            // The search box accepts a place name as well as a zip code.
            page["tboxZip"] = "Chicago";
            WebForm chicago = page.Click("weather$btnSearch");
            Assert.Contains("Chicago, IL", chicago.Part("weather"));
            Assert.Contains("Friday Dec 11 28° 18° Light Snow", chicago.Part("weather"));

            chicago["tboxZip"] = "Atlantis";
            string unknown = chicago.Click("weather$btnSearch").Part("weather");
            // An unknown place shows the not-found message while the previously shown Chicago
            // forecast stays on the page.
            Assert.Contains("Location could not be found.", unknown);
            Assert.Contains("Chicago, IL", unknown);
        }
    }
}
