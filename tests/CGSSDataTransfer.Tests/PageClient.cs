/*
 * Drives the page over HTTP as a browser would. A cookie container keeps the session between
 * requests. Get and Post both store the reply in Html, and Post builds its form from that Html, so
 * a Get must come first. Rows, ItemsCount, Alert and Field read the last reply with regular
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace CGSSDataTransfer.Tests
{
    /// <summary>A browser session on the page as the host serves it: GETs, and postbacks that carry the form's own fields.</summary>
    public class PageClient
    {
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private Uri url = new Uri(ConfigurationManager.AppSettings["PageUrl"]);
        public string Html { get; private set; }

        public string Get(string query = "")
        {
            // Each query is resolved against the last URL; after the first call it ends in
            // Default.aspx, so the page is replaced in the same folder.
            url = new Uri(url, "Default.aspx" + query);
            return Html = http.GetStringAsync(url).Result;
        }

        /// <summary>Clicks a button, posting every field as a browser would, with the given ones changed and the given checkboxes ticked.</summary>
        public string Post(string button, Dictionary<string, string> fields = null, params string[] selectIds)
        {
            var form = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, @"<input ([^>]*)/?>"))
            {
                string Attr(string n) => WebUtility.HtmlDecode(Regex.Match(m.Groups[1].Value, n + "=\"([^\"]*)\"").Groups[1].Value);
                string type = Attr("type"), name = Attr("name");
                // Only checked checkboxes are sent, as a browser does; one with no value sends
                // "on". Buttons and other input types are left out here.
                if (type == "text" || type == "hidden" || (type == "checkbox" && m.Value.Contains("checked=")))
                    form[name] = type == "checkbox" && Attr("value") == "" ? "on" : Attr("value");
            }
            foreach (Match m in Regex.Matches(Html, @"<select name=""([^""]+)""[\s\S]*?</select>"))
                form[m.Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(m.Value, @"selected=""selected"" value=""([^""]*)""").Groups[1].Value);
            foreach (var id in selectIds)
                form[Rows()[id].Checkbox] = "on";
            // Overrides come after the page's own values, so they win.
            foreach (var f in fields ?? new Dictionary<string, string>())
                form[f.Key] = f.Value;
            // Only the clicked button is posted with its value, which is how ASP.NET WebForms
            // tells which button raised the postback.
            form[button] = Regex.Match(Html, "name=\"" + button + "\" value=\"([^\"]*)\"").Groups[1].Value;
            // The action is HTML-decoded (&amp; becomes &) and resolved against the current URL.
            string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
            var reply = http.PostAsync(new Uri(url, action), new FormUrlEncodedContent(form)).Result;
            return Html = reply.Content.ReadAsStringAsync().Result;
        }

        /// <summary>The grid's rows by case number: the row's checkbox name and its cells' texts.</summary>
        public Dictionary<string, (string Checkbox, string[] Cells)> Rows()
        {
            string grid = Regex.Match(Html, @"<table[^>]*id=""GridView1""[\s\S]*?</table>").Value;
            // Skip(1) drops the header row. Rows are keyed by their second cell, the case number,
            // so a repeated number throws. Non-breaking spaces are removed, so a blank cell reads
            // "".
            return Regex.Matches(grid, @"<tr>([\s\S]*?)</tr>").Cast<Match>().Skip(1).Select(m => (
                Checkbox: Regex.Match(m.Value, @"name=""([^""]*chkSelect)""").Groups[1].Value,
                Cells: Regex.Matches(m.Value, @"<td>([\s\S]*?)</td>").Cast<Match>().Select(c => WebUtility.HtmlDecode(c.Groups[1].Value).Trim().Replace("\u00a0", "")).ToArray()))
                .ToDictionary(r => r.Cells[1]);
        }

        /// <summary>
        /// With no ItemsCount attribute in the reply, int.Parse of "" throws FormatException.
        /// </summary>
        public int ItemsCount => int.Parse(Regex.Match(Html, @"ItemsCount=""(\d+)""").Groups[1].Value);

        /// <summary>
        /// Takes the first alert('...') call and turns its backslash escapes back into characters;
        /// it is empty when the reply has none.
        /// </summary>
        public string Alert => Regex.Unescape(Regex.Match(Html, @"alert\('((?:[^'\\]|\\.)*)'\)").Groups[1].Value);

        /// <summary>
        /// Gives the value of the named input, or "" when it has no such input or value.
        /// </summary>
        public string Field(string name) =>
            WebUtility.HtmlDecode(Regex.Match(Regex.Match(Html, "<input [^>]*name=\"" + name + "\"[^>]*>").Value, "value=\"([^\"]*)\"").Groups[1].Value);
    }
}
