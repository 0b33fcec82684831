using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace FTP2Web.Tests
{
    /// <summary>
    /// A copy of the site started as ./serve starts it, in a folder of its own on free loopback ports
    /// (a test class's fixture derives from it, with the rows its tests need).
    /// </summary>
    public class Site : IDisposable
    {
        public readonly string Run;
        public readonly string Root;
        public readonly string DataStore;
        public readonly string BaseUrl;
        private readonly Process serve;

        /// <summary>
        /// Lays out and starts the site; settings are "key=value" pairs written to its appSettings first.
        /// </summary>
        public Site(params string[] settings) : this(null, settings)
        {
        }

        /// <summary>
        /// Lays out the site, writes the settings, lets prepare change the copy (App_Data rows...), then starts it.
        /// </summary>
        public Site(Action<Site> prepare, params string[] settings)
        {
            // Each Site gets its own folder under the temp path, so two fixtures never share
            // web.config, App_Data or logs.
            Run = Path.Combine(Path.GetTempPath(), "ftp2web-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Run, "site");
            DataStore = Path.Combine(Run, "data");
            // FreePort stops its listener before returning, so the port is only known to be free
            // at that moment.
            int port = FreePort();
            BaseUrl = String.Format("http://127.0.0.1:{0}/", port);
            // The layout-only run writes the copy and exits. Waiting for it makes sure web.config
            // exists before SetSetting edits it.
            Serve(Run, port, 0, true).WaitForExit();
            foreach (string setting in settings)
            {
                // Splitting into at most two parts keeps any further '=' in the value. A setting
                // without '=' throws at pair[1].
                string[] pair = setting.Split(new[] { '=' }, 2);
                SetSetting(pair[0], pair[1]);
            }
            // prepare runs before the server starts, so rows it adds are there when the site first
            // reads App_Data.
            if (prepare != null) prepare(this);
            // serve is still null up to here, so the SetSetting calls above skip the restart wait.
            serve = Serve(Run, port, FreePort(), false);
            // Polls once a second for about three minutes. Until the 180th try, failed requests
            // are swallowed. After that, the request's own exception escapes.
            for (int i = 0; ; i++)
            {
                try
                {
                    if (NewBrowser().Get("Login.aspx").Status == 200) break;
                }
                catch (Exception) when (i < 180) { }
                // An exited serve ends the wait at once, with the FastCGI log in the message.
                if (serve.HasExited || i >= 180) throw new Exception("The site did not start: " + ReadLog());
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Writes one appSettings value into the copy's web.config (the site restarts when it runs).
        /// </summary>
        public void SetSetting(string key, string value)
        {
            string config = Path.Combine(Root, "web.config");
            // Only an existing key's value is replaced, and only when value="..." follows
            // key="..." after one space. An unknown key leaves the file unchanged without error.
            // The value is HTML-encoded so quotes and '&' keep the attribute valid.
            string text = Regex.Replace(File.ReadAllText(config), "(key=\"" + Regex.Escape(key) + "\" value=\")[^\"]*",
                m => m.Groups[1].Value + WebUtility.HtmlEncode(value));
            File.WriteAllText(config, text);
            if (serve != null)
            {
                // give the site time to unload: Mono's FastCGI server hangs a request sent meanwhile
                Thread.Sleep(2500);
            }
        }

        /// <summary>
        /// Runs a check while a setting has another value: the site restarts, open is retried until its page
        /// shows the setting, that page goes to check; then the setting is restored the same way.
        /// </summary>
        public void With(string key, string value, string restore, Func<Page> open, Func<Page, bool> shows, Action<Page> check)
        {
            // Between these two SetSetting calls the site runs with the changed value. The finally
            // restores it even when check throws.
            SetSetting(key, value);
            try
            {
                check(Until(open, shows));
            }
            finally
            {
                SetSetting(key, restore);
                // Waiting until the page no longer shows the value keeps the next test from seeing
                // the changed setting.
                Until(open, p => !shows(p));
            }
        }

        /// <summary>
        /// Opens a page until it shows what done looks for (a minute at most), as the site restarts.
        /// </summary>
        public static Page Until(Func<Page> get, Func<Page, bool> done)
        {
            // get is called at most 61 times. The last page comes back even if done never held, so
            // callers must assert on it.
            Page page = get();
            for (int i = 0; i < 60 && !done(page); i++)
            {
                Thread.Sleep(1000);
                page = get();
            }
            return page;
        }

        /// <summary>
        /// An entry below the IIS 6 FTP root in the ADSI stand-in's file, or null.
        /// </summary>
        public XElement Vdir(params string[] names)
        {
            // The file is read anew on each call, so it reflects what the site wrote last. The
            // walk yields null as soon as one level is missing.
            XElement e = Adsi(Run);
            foreach (string name in new[] { "IIS:", "localhost", "MSFTPSVC", "1", "Root" }.Concat(names))
                e = e == null ? null : e.Elements("entry").FirstOrDefault(c => (string)c.Attribute("name") == name);
            return e;
        }

        /// <summary>
        /// The ADSI stand-in's file of a copy of the site.
        /// </summary>
        public static XElement Adsi(string run)
        {
            return XElement.Load(Path.Combine(run, "adsi.xml"));
        }

        /// <summary>
        /// The value of a property of an entry of the ADSI stand-in's file, or null.
        /// </summary>
        public static string Prop(XElement entry, string name)
        {
            XElement p = entry.Elements("property").FirstOrDefault(e => (string)e.Attribute("name") == name);
            // The cast yields the element's text content.
            return p == null ? null : (string)p;
        }

        /// <summary>
        /// A fresh browser with its own cookies.
        /// </summary>
        public Browser NewBrowser()
        {
            return new Browser(BaseUrl);
        }

        /// <summary>
        /// A browser signed in through the sign-in page.
        /// </summary>
        public Browser SignIn(string name, string password, out Page page)
        {
            Browser browser = NewBrowser();
            page = browser.Submit(browser.Get("Login.aspx"), "btnLogin",
                "txtUserName", name, "txtPassword", password);
            return browser;
        }

        /// <summary>
        /// Adds a row to a table of a DataSet file of the copy's App_Data, as the managers write them.
        /// </summary>
        public void AddRow(string file, string table, params object[] values)
        {
            string path = Path.Combine(Root, "App_Data", file);
            System.Data.DataSet data = new System.Data.DataSet();
            // ReadSchema takes column types from the file. Values must convert to those types, and
            // a column name not in the schema throws.
            data.ReadXml(path, System.Data.XmlReadMode.ReadSchema);
            System.Data.DataRow row = data.Tables[table].NewRow();
            // Values come as name, value pairs. An odd last value is ignored.
            for (int i = 0; i + 1 < values.Length; i += 2) row[(string)values[i]] = values[i + 1];
            data.Tables[table].Rows.Add(row);
            // The schema is written back so the site reads the same column types.
            data.WriteXml(path, System.Data.XmlWriteMode.WriteSchema);
        }

        public string ReadLog()
        {
            string log = Path.Combine(Run, "fastcgi.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public void Dispose()
        {
            // SIGTERM through kill gives serve the chance to stop the servers it started before
            // the folder goes.
            using (Process kill = Process.Start("kill", "-TERM " + serve.Id))
            {
                kill.WaitForExit();
            }
            // The wait is limited to 20 seconds. The folder is deleted either way.
            serve.WaitForExit(20000);
            // An IOException while deleting is ignored so it does not fail the test class.
            try { Directory.Delete(Run, true); } catch (IOException) { }
        }

        /// <summary>
        /// Runs ./serve for a copy of the site in the folder run (layoutOnly: lays it out and exits).
        /// </summary>
        public static Process Serve(string run, int port, int fcgiPort, bool layoutOnly)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "serve"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(root, "serve")) { UseShellExecute = false };
            // Every setting reaches serve through environment variables. A FCGI_PORT of 0 goes
            // with the layout-only run.
            info.EnvironmentVariables["FTP2WEB_RUN"] = run;
            info.EnvironmentVariables["PORT"] = port.ToString();
            info.EnvironmentVariables["FCGI_PORT"] = fcgiPort.ToString();
            info.EnvironmentVariables["SKIP_BUILD"] = "1";
            if (layoutOnly) info.EnvironmentVariables["LAYOUT_ONLY"] = "1";
            return Process.Start(info);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A page as the browser received it.
    /// </summary>
    public sealed class Page
    {
        public string Url;
        public int Status;
        public string ContentType;
        public byte[] Body;
        /// <summary>
        /// The body is always decoded as UTF-8, whatever the content type says.
        /// </summary>
        public string Html { get { return System.Text.Encoding.UTF8.GetString(Body); } }

        /// <summary>
        /// The form's fields as a browser posts them: inputs, checked boxes, selected options, text areas.
        /// </summary>
        public List<KeyValuePair<string, string>> Fields()
        {
            // Fields are grouped as inputs, then selects, then text areas, not in document order.
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            string html = Html;
            foreach (Match input in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string type = (Attr(input.Value, "type") ?? "text").ToLowerInvariant();
                string name = Attr(input.Value, "name");
                // Submit buttons are left out because only the clicked one is posted, and Submit
                // adds it. Unchecked boxes and radios are left out as a browser leaves them out.
                if (name == null || Attr(input.Value, "disabled") != null || type == "submit" || type == "image" || type == "button"
                    || ((type == "checkbox" || type == "radio") && Attr(input.Value, "checked") == null)) continue;
                // A checked box without a value posts "on", as browsers do.
                fields.Add(new KeyValuePair<string, string>(name, Attr(input.Value, "value") ?? (type == "checkbox" ? "on" : "")));
            }
            foreach (Match select in Regex.Matches(html, @"<select\b([^>]*)>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string name = Attr(select.Groups[1].Value, "name");
                if (name == null || Attr(select.Groups[1].Value, "disabled") != null) continue;
                MatchCollection options = Regex.Matches(select.Groups[2].Value, @"<option\b[^>]*>", RegexOptions.IgnoreCase);
                foreach (Match option in options)
                    if (Attr(option.Value, "selected") != null || option == options[0] && !Regex.IsMatch(select.Groups[2].Value, "selected"))
                        fields.Add(new KeyValuePair<string, string>(name, Attr(option.Value, "value")));
            }
            foreach (Match area in Regex.Matches(html, @"<textarea\b([^>]*)>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                fields.Add(new KeyValuePair<string, string>(Attr(area.Groups[1].Value, "name"), WebUtility.HtmlDecode(area.Groups[2].Value)));
            return fields;
        }

        /// <summary>
        /// The row (tr) of a grid with a cell of the given text, or "".
        /// </summary>
        public string Row(string grid, string cell)
        {
            // grid goes into the pattern unescaped. The table runs from the id to the first
            // "</table>", so a nested table ends it early.
            string table = Regex.Match(Html, "id=\"" + grid + "\".*?</table>", RegexOptions.Singleline).Value;
            // The cell text is compared literally with the raw HTML, without decoding. The
            // tempered repeats keep the match inside one row, and the first such row wins.
            return Regex.Match(table, "<tr[^>]*>((?!</tr>).)*<td[^>]*>" + Regex.Escape(cell) + "</td>((?!</tr>).)*</tr>", RegexOptions.Singleline).Value;
        }

        /// <summary>
        /// The postback target of a grid row's link button (lbSelect, lbDelete).
        /// </summary>
        public string Target(string grid, string cell, string button)
        {
            // ASP.NET names a row's controls grid$ctlNN$button, which the pattern relies on.
            return Regex.Match(Row(grid, cell), grid + @"\$ctl\d+\$" + button).Value;
        }

        /// <summary>
        /// The value of an attribute of a tag, or null.
        /// </summary>
        public static string Attr(string tag, string attribute)
        {
            // The leading whitespace keeps "name" from matching inside "data-name". A bare boolean
            // attribute matches with the value "", so it is not null. An unquoted value such as
            // value=x does not match at all.
            Match m = Regex.Match(tag, @"\s" + attribute + @"(?:=""([^""]*)""|='([^']*)'|(?=[\s/>]))", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null;
        }
    }

    /// <summary>
    /// A browser: keeps cookies, follows redirects and posts forms with their hidden state fields.
    /// </summary>
    public sealed class Browser
    {
        private readonly HttpClient client;
        private readonly HttpClient staying;
        private readonly string baseUrl;

        public Browser(string baseUrl)
        {
            this.baseUrl = baseUrl;
            CookieContainer cookies = new CookieContainer();
            // Both clients share one cookie container, so a session started through either is seen
            // by both.
            client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { Timeout = TimeSpan.FromMinutes(3) };
            // staying does not follow redirects, so a redirect response itself can be fetched
            // (Logout.aspx). It keeps HttpClient's default timeout, not the three minutes.
            staying = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false });
        }

        /// <summary>
        /// Opens a page, following redirects unless told not to.
        /// </summary>
        public Page Get(string url, bool follow = true)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), url)), follow ? client : staying);
        }

        /// <summary>
        /// Clicks a submit button (by name; an image button when it ends with ".x"), after setting fields
        /// given as name, value pairs (a null value clears a box).
        /// </summary>
        public Page Submit(Page page, string button, params string[] values)
        {
            List<KeyValuePair<string, string>> fields = page.Fields();
            for (int i = 0; i + 1 < values.Length; i += 2)
            {
                // A given name replaces every value the form had for it. A null value only removes
                // it, which unchecks a box.
                fields.RemoveAll(f => f.Key == values[i]);
                if (values[i + 1] != null) fields.Add(new KeyValuePair<string, string>(values[i], values[i + 1]));
            }
            // A null button posts the form without a clicked button, as PostBack needs.
            if (button != null)
            {
                if (button.EndsWith(".x"))
                {
                    // An image button posts the click coordinates as name.x and name.y.
                    fields.Add(new KeyValuePair<string, string>(button, "5"));
                    fields.Add(new KeyValuePair<string, string>(button.Substring(0, button.Length - 1) + "y", "5"));
                }
                else
                {
                    fields.Add(new KeyValuePair<string, string>(button, "x"));
                }
            }
            // Only the first form on the page is used. Without an action the post goes back to the
            // page's own URL. A relative action is resolved against the URL where redirects ended.
            Match form = Regex.Match(page.Html, @"<form\b[^>]*>", RegexOptions.IgnoreCase);
            string action = Page.Attr(form.Value, "action") ?? page.Url;
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(page.Url), action));
            request.Content = new FormUrlEncodedContent(fields);
            return Send(request, client);
        }

        /// <summary>
        /// Runs __doPostBack(target, argument) as a link of the page does.
        /// </summary>
        public Page PostBack(Page page, string target, string argument, params string[] values)
        {
            // The event fields come last, so they override the page's own hidden __EVENTTARGET and
            // __EVENTARGUMENT.
            List<string> all = new List<string>(values) { "__EVENTTARGET", target, "__EVENTARGUMENT", argument };
            return Submit(page, null, all.ToArray());
        }

        /// <summary>
        /// Runs __doPostBack(target, argument) as a partial postback of an update panel; the page is the answer's delta.
        /// </summary>
        public Page AsyncPostBack(Page page, string panel, string target, string argument)
        {
            // The header is set on the shared client for this one request only. The finally
            // removes it, so later requests are full postbacks again.
            client.DefaultRequestHeaders.Add("X-MicrosoftAjax", "Delta=true");
            try
            {
                // ASP.NET AJAX reads the panel and the target from the script manager's
                // "panel|target" field, along with __ASYNCPOST.
                return PostBack(page, target, argument, "scriptManager", panel + "|" + target, "__ASYNCPOST", "true");
            }
            finally
            {
                client.DefaultRequestHeaders.Remove("X-MicrosoftAjax");
            }
        }

        private static Page Send(HttpRequestMessage request, HttpClient client)
        {
            // Blocks on the request. The URL is taken after redirects, and the body is read before
            // the response is disposed.
            using (HttpResponseMessage response = client.SendAsync(request).Result)
            {
                return new Page
                {
                    Url = response.RequestMessage.RequestUri.ToString(),
                    Status = (int)response.StatusCode,
                    ContentType = response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.MediaType,
                    Body = response.Content.ReadAsByteArrayAsync().Result
                };
            }
        }
    }
}
