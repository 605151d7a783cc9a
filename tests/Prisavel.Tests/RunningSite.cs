/*
 * Starts and stops the site process for the tests in the "site" collection, and gives them a small
 * HTML form client for its pages. xUnit builds one RunningSite before the collection's first test
 * and disposes it after the last, running the site's start and stop shell scripts with ports and
 * file locations passed in the environment. WebForm fetches a page and scrapes its input, select
 * and textarea values as a browser would submit them. It lets a test read or set fields by the end
 * of their names, posts the form back as a button click or a postback, and returns the next page
 * as a new WebForm.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using Xunit;

namespace Prisavel.Tests
{
    /// <summary>
    /// xUnit links the "site" collection name to the RunningSite fixture through this definition;
    /// the class needs no members.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<RunningSite>
    {
    }

    /// <summary>The site stand-in, started once for the tests that need it, on the tests' own data file and port.</summary>
    public class RunningSite : IDisposable
    {
        /// <summary>
        /// The other ports are derived from this one: FastCGI on 9090 and the weather service on
        /// 8091.
        /// </summary>
        internal const int Port = 8090;

        /// <summary>
        /// The data file is reset before start.sh runs, so the site comes up on the sample data.
        /// </summary>
        public RunningSite()
        {
            SampleSite.Reset();
            Run("start.sh");
        }

        /// <summary>
        /// Runs stop.sh after the collection's last test; a failing script throws here as it does
        /// at start.
        /// </summary>
        public void Dispose()
        {
            Run("stop.sh");
        }

        /// <summary>
        /// The path is appended unchanged after the port, so it must begin with a slash and already
        /// be percent-encoded where needed.
        /// </summary>
        internal static string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        private static void Run(string script)
        {
            // Five levels up from the test output directory is taken as the root that holds
            // stubs/site.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root, "stubs/site", script));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // The scripts get the ports and the tests' own data file and mail folder, so the site
            // reads the same file that SampleSite resets.
            start.EnvironmentVariables["PRISAVEL_PORT"] = Port.ToString();
            start.EnvironmentVariables["PRISAVEL_FASTCGI_PORT"] = (Port + 1000).ToString();
            start.EnvironmentVariables["PRISAVEL_WEATHER_PORT"] = (Port + 1).ToString();
            start.EnvironmentVariables["PRISAVEL_SITE_DATA"] = SampleSite.DataFile;
            start.EnvironmentVariables["PRISAVEL_MAIL_DIR"] = SampleSite.MailFolder;
            start.EnvironmentVariables["PRISAVEL_NO_BUILD"] = "1";
            using (Process process = Process.Start(start))
            {
                // Both output streams are collected so that a failure can report whatever the
                // script printed.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit throws, and a throw from the constructor fails every test in the
                // collection.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(script + " failed: " + output);
            }
        }
    }

    /// <summary>A page of the running site and its form's fields, posted back as a browser does.</summary>
    internal class WebForm
    {
        /// <summary>
        /// Matches a whole input tag, allowing '&gt;' inside double-quoted attribute values.
        /// </summary>
        private static readonly Regex _input = new Regex("<input\\b(?:[^>\"]|\"[^\"]*\")*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the name and group 2 the inner markup; Singleline lets the match span lines,
        /// and the lazy quantifier stops at the first closing tag.
        /// </summary>
        private static readonly Regex _select = new Regex("<select\\b[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _textarea = new Regex("<textarea\\b[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Maps field names to the values to submit; a later tag with the same name overwrites an
        /// earlier one.
        /// </summary>
        private readonly Dictionary<string, string> _fields = new Dictionary<string, string>();

        internal string Html { get; private set; }
        internal Uri Address { get; private set; }

        /// <summary>
        /// Address is the response URI, so it reflects any redirect; it is also where Click posts.
        /// </summary>
        private WebForm(HttpWebResponse response)
        {
            Address = response.ResponseUri;
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                Html = reader.ReadToEnd();
            foreach (Match m in _input.Matches(Html))
            {
                string name = Attribute(m.Value, "name"), type = (Attribute(m.Value, "type") ?? "text").ToLowerInvariant();
                // Skipped are nameless inputs, buttons (Click adds only the one pressed), and
                // checkboxes or radios whose tag text does not contain "checked".
                if (name == null || type == "submit" || type == "button" || type == "image" || ((type == "checkbox" || type == "radio") && !m.Value.Contains("checked")))
                    continue;
                // A checked checkbox without a value posts "on"; any other input without a value
                // posts an empty string.
                _fields[name] = Attribute(m.Value, "value") ?? (type == "checkbox" ? "on" : string.Empty);
            }
            foreach (Match m in _select.Matches(Html))
            {
                MatchCollection options = Regex.Matches(m.Groups[2].Value, "<option\\b([^>]*)>(.*?)</option>", RegexOptions.Singleline);
                // As in a browser, the first option marked selected wins, otherwise the first
                // option; a select with no options posts an empty string.
                Match chosen = options.Cast<Match>().FirstOrDefault(o => o.Groups[1].Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
                // The option's value attribute is used if present, otherwise its decoded text.
                _fields[m.Groups[1].Value] = chosen == null ? string.Empty : (Attribute(chosen.Value, "value") ?? WebUtility.HtmlDecode(chosen.Groups[2].Value));
            }
            foreach (Match m in _textarea.Matches(Html))
                _fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value.TrimStart('\r', '\n'));
        }

        /// <summary>
        /// Returns the decoded value of a double-quoted attribute, or null when absent. The
        /// required whitespace before the name keeps "name" from matching inside "data-name".
        /// </summary>
        private static string Attribute(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        internal static WebForm Get(string path)
        {
            return Send((HttpWebRequest)WebRequest.Create(RunningSite.Url(path)), null);
        }

        /// <summary>The full name of the field whose name ends with $suffix.</summary>
        internal string Name(string suffix)
        {
            // Scraped fields are searched first, then any name attribute in the raw HTML, so
            // buttons and postback controls, which are not in _fields, are found too. A failed
            // match yields an empty group, hence the IsNullOrEmpty check. A longer suffix such as
            // "weather$btnSearch" picks out one control among several ending in "$btnSearch".
            string name = _fields.Keys.FirstOrDefault(k => k.EndsWith("$" + suffix)) ?? Regex.Match(Html, "name=\"([^\"]*\\$" + Regex.Escape(suffix) + ")\"").Groups[1].Value;
            if (string.IsNullOrEmpty(name))
                throw new KeyNotFoundException("No field " + suffix + " on " + Address);
            return name;
        }

        internal string this[string suffix]
        {
            // Reading a name found only in the HTML throws KeyNotFoundException from the
            // dictionary; setting one adds it as a new field.
            get { return _fields[Name(suffix)]; }
            set { _fields[Name(suffix)] = value; }
        }

        internal bool Has(string suffix)
        {
            // Checks only scraped fields, so buttons and postback controls report false.
            return _fields.Keys.Any(k => k.EndsWith("$" + suffix));
        }

        /// <summary>Posts the form with the named button, or as a postback of the named control (__EVENTTARGET).</summary>
        internal WebForm Click(string button)
        {
            // Every current field value is posted, including values the test set through the
            // indexer.
            NameValueCollection values = new NameValueCollection();
            foreach (KeyValuePair<string, string> field in _fields)
                values[field.Key] = field.Value;
            string name = Name(button);
            // An image button is posted as click coordinates name.x and name.y, as browsers send
            // it; the pattern accepts either attribute order.
            if (Regex.IsMatch(Html, "type=\"image\"[^>]*name=\"" + Regex.Escape(name) + "\"|name=\"" + Regex.Escape(name) + "\"[^>]*type=\"image\""))
            {
                values[name + ".x"] = "1";
                values[name + ".y"] = "1";
            }
            else if (Regex.IsMatch(Html, "type=\"submit\"[^>]*name=\"" + Regex.Escape(name) + "\"|name=\"" + Regex.Escape(name) + "\"[^>]*type=\"submit\""))
                values[name] = "clicked";
            else
                values["__EVENTTARGET"] = name;
            string body = string.Join("&", values.AllKeys.Select(k => WebUtility.UrlEncode(k) + "=" + WebUtility.UrlEncode(values[k])));
            // The form is posted back to the page's own address, not to a form action attribute.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            return Send(request, Encoding.UTF8.GetBytes(body));
        }

        private static WebForm Send(HttpWebRequest request, byte[] body)
        {
            request.Timeout = 60000;
            if (body != null)
            {
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return new WebForm(response);
            }
            catch (WebException ex)
            {
                // Without a response (refused connection, timeout) the exception is rethrown
                // unchanged; with an HTTP error status, the server's body is added to the message.
                if (ex.Response == null)
                    throw;
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    throw new InvalidOperationException(ex.Message + ": " + reader.ReadToEnd(), ex);
            }
        }

        /// <summary>The page's text without its tags, white space folded.</summary>
        internal string Text
        {
            // Scripts are removed first so their code does not show, then tags become spaces, and
            // entities are decoded only afterwards so decoded text is not stripped as a tag:
            // "sizes &lt;S&gt;" becomes "sizes <S>". White space is folded last.
            get { return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Html, "<script.*?</script>", " ", RegexOptions.Singleline), "<[^>]*>", " ")), "\\s+", " "); }
        }

        /// <summary>The text of the web part's body on a web part page.</summary>
        internal string Part(string id)
        {
            // The part runs from its id attribute to the next web part header; the last part on
            // the page runs to the end of the HTML.
            int start = Html.IndexOf("id=\"WebPart_" + id + "\"");
            if (start < 0)
                throw new KeyNotFoundException("No web part " + id);
            int end = Html.IndexOf("<div class=\"ms-WPHeader\"", start);
            string part = end < 0 ? Html.Substring(start) : Html.Substring(start, end - start);
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(part, "<script.*?</script>", " ", RegexOptions.Singleline), "<[^>]*>", " ")), "\\s+", " ");
        }
    }
}
