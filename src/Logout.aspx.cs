using System;
using System.Web;

namespace FTP2Web
{
    /// <summary>
    /// Summary description for Logout.
    /// </summary>
    public partial class Logout : System.Web.UI.Page
    {
        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // Browsers other than IE get status 401, while IE gets a normal response.
            if (String.Compare(Request.Browser.Browser, "IE", true) != 0)
            {
                this.Context.Response.StatusCode = 401;
            }
            Response.Expires = 60;
            // An expiry in the past makes browsers and proxies treat the page as stale.
            Response.ExpiresAbsolute = DateTime.UtcNow.AddMinutes(-1);
            Response.AddHeader("pragma", "no-cache");
            Response.AddHeader("cache-control", "private");
            Response.CacheControl = "no-cache";
            // Abandon ends the session only after this request. RemoveAll empties it now for the
            // rest of the request.
            Session.Abandon();
            Session.RemoveAll();

        }
    }
}
