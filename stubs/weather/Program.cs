// Stand-in for the weather.com XOAP service: an HTTP proxy on 127.0.0.1 that answers the service's two calls
// from a data file of locations (weather.xml): /search/search?where= (locations whose name, zip or id holds the
// text) and /weather/local/{id} (the location's weather). Usage: weather.exe <port> <data file>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace Weather.StandIn
{
    /// <summary>
    /// Accepts loopback connections and serves each one on a pool thread. Each connection gets a
    /// single answer: it reads the request line, skips the headers, loads the data file anew,
    /// returns the search results or the location's weather element, and then closes the
    /// connection. Any failure, including an unknown location or path, becomes a 404 with an error
    /// element holding the message.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
            string dataFile = args.Length > 1 ? args[1] : "weather.xml";
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("weather stand-in on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate { Serve(client, dataFile); });
            }
        }

        private static void Serve(TcpClient client, string dataFile)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = reader.ReadLine();
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                int status = 200;
                string body;
                try
                {
                    // a proxy request names the whole URL; a direct one only its path
                    string target = requestLine.Split(' ')[1];
                    Uri url = new Uri(new Uri("http://xoap.weather.com"), target);
                    body = Answer(XDocument.Load(dataFile).Root, url).ToString();
                }
                catch (Exception ex)
                {
                    status = 404;
                    body = new XElement("error", new XElement("err", new XAttribute("type", "0"), ex.Message)).ToString();
                }
                byte[] content = Encoding.UTF8.GetBytes(body);
                byte[] head = Encoding.ASCII.GetBytes(string.Format(
                    "HTTP/1.1 {0} {1}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                    status, status == 200 ? "OK" : "Not Found", content.Length));
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
        }

        private static XElement Answer(XElement data, Uri url)
        {
            if (url.AbsolutePath == "/search/search")
            {
                string where = HttpUtility.ParseQueryString(url.Query)["where"] ?? string.Empty;
                return new XElement("search", new XAttribute("ver", "3.0"),
                    data.Elements("location")
                        .Where(l => where.Length > 0 && new[] { "name", "zip", "id" }.Any(a => ((string)l.Attribute(a) ?? string.Empty).IndexOf(where, StringComparison.OrdinalIgnoreCase) >= 0))
                        .Select(l => new XElement("loc", new XAttribute("id", (string)l.Attribute("id")), new XAttribute("type", "1"), (string)l.Attribute("name"))));
            }
            if (url.AbsolutePath.StartsWith("/weather/local/"))
            {
                string id = url.AbsolutePath.Substring("/weather/local/".Length);
                XElement location = data.Elements("location").FirstOrDefault(l => (string)l.Attribute("id") == id);
                if (location == null)
                    throw new ArgumentException("Invalid location provided.");
                return location.Element("weather");
            }
            throw new ArgumentException("Unknown request " + url.AbsolutePath);
        }
    }
}
