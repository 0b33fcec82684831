namespace FTP2Web
{
    public partial class Error
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm formError;
        protected global::System.Web.UI.WebControls.Image imgWelcome;
        protected global::System.Web.UI.WebControls.Label lblWelcome;
        protected global::System.Web.UI.WebControls.Image imgError;
        protected global::System.Web.UI.WebControls.Label lblPanelCaption;
        protected global::System.Web.UI.WebControls.Image imgLogout;
        protected global::System.Web.UI.WebControls.LinkButton lbLogout;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl pnError;
    }
}
