namespace FTP2Web
{
    public partial class Logout
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm formLogout;
        protected global::System.Web.UI.WebControls.Label lblEndSessionMessage;
        protected global::System.Web.UI.WebControls.HyperLink hlGoAdminPanel;
        protected global::System.Web.UI.WebControls.HyperLink hlGoUserPanel;
        protected global::System.Web.UI.WebControls.HyperLink hlCloseWindow;
    }
}
