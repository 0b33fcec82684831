using System;
using System.Web;
using System.Web.Security;
using System.Text;
using System.Web.Configuration;
using System.Runtime.Serialization.Formatters.Soap;
using System.IO;

namespace FTP2Web
{
    /// <summary>
    /// Summary description for Error.
    /// </summary>
    public partial class Error : System.Web.UI.Page
    {
        Impersonator impersonator = null;
        /// <summary>
        /// Provides current user name.
        /// </summary>
        private string CurrentUserName {get {
            // Drops a "DOMAIN\" prefix, so "DOMAIN\name" shows as "name". An unauthenticated
            // request gives an empty name.
            return (User.Identity.Name.Contains("\\")) ?
                User.Identity.Name.Split(new char[] { '\\' })[1] :
                User.Identity.Name;
            }
        }

        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            if (Global.IsOperationAccountDefined)
            {
                // A failed impersonation is ignored, so the page still renders under the process
                // identity. Page_Unload disposes the impersonator.
                try { impersonator = new Impersonator(Global.OperationUser, null, Global.OperationPassword); }
                catch { }
            }
            if (Global.AuthenticationMode == AuthenticationMode.Windows)
            {
                // Windows authentication has no forms ticket to clear, so the logout link would do
                // nothing and is hidden.
                imgLogout.Visible = lbLogout.Visible = false;
            }

            lblWelcome.Text += String.Format("<b>{0}!</b>", HttpUtility.HtmlEncode(CurrentUserName));
            Exception exc = Session["Page_Error"] as Exception;
            // The stored exception is cleared after one read, so a refresh does not show it again.
            Session["Page_Error"] = null;
            if (exc != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<br><b>Type: </b>{0}<br><b>Message: </b>{1}<br><b>Target site: </b>{2}<br><b>Stack trace: </b><br>{3}");
                sb.Append("<br><a href='#' onclick=\"document.getElementById('pnError').style.display = 'none';\">Close</a>");
                // Every exception field is HTML-encoded because the text goes into InnerHtml. The
                // stack trace's "\r\n   at" breaks become "<br>at" after encoding, which leaves
                // those characters unchanged.
                pnError.InnerHtml = "<b><span style='color:#800000;'>An unhandled exeption occured in the application:</span></b>" +
                    String.Format(sb.ToString(),
                        HttpUtility.HtmlEncode(exc.GetType().ToString()),
                        HttpUtility.HtmlEncode(exc.Message),
                        HttpUtility.HtmlEncode(Convert.ToString(exc.TargetSite)),
                        HttpUtility.HtmlEncode(exc.StackTrace).Replace("\r\n   at", "<br>at"));

                // write report to file
                try
                {
                    // Each failure is appended to the file as its own SOAP document, so the file
                    // is a sequence of documents rather than one. Write or serialization errors
                    // are ignored so the error page still shows.
                    using (FileStream fs = new FileStream(Path.Combine(Server.MapPath("~/"), "exceptions.xml"), FileMode.Append))
                    {
                        SoapFormatter formatter = new SoapFormatter();
                        formatter.Serialize(fs, exc);
                    }
                }
                catch { }
            }
            else
            {
                // With no stored exception, only cause=denyaccess replaces the default panel text.
                if (Request.QueryString["cause"] == "denyaccess")
                {
                    lblPanelCaption.Text = "Access denied";
                    pnError.InnerHtml = "<b><span style='color:#800000;'>You have no access to the application.<br>To get access please contact administrator.</span></b>";
                }
            }
        }

        /// <summary>
        /// Handles the Unload event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        protected void Page_Unload(object sender, EventArgs e)
        {
            if (impersonator != null)
            {
                impersonator.Dispose();
            }
        }

        /// <summary>
        /// Handles the Click event of the lbLogout control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        protected void lbLogout_Click(object sender, EventArgs e)
        {
            FormsAuthentication.SignOut();
            FormsAuthentication.RedirectToLoginPage();
        }

        /// <summary>
        /// Handles the PreRender event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
        }
    }
}
