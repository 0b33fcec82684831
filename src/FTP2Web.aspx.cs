using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.Hosting;
using System.Web.Configuration;
using System.Configuration.Internal;
using System.Security.Cryptography;
using System.DirectoryServices;
using System.Management;
using Microsoft.Web.Administration;
using System.Security.Principal;
using System.Web.Security;
using System.Web.UI;
using System.Data.SqlClient;
using System.Web.Profile;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;

namespace FTP2Web
{
    public partial class Captcha : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm formCaptcha;

        protected void Page_Load(object sender, EventArgs e)
        {

            using (CaptchaImage objCaptcha = new CaptchaImage(Convert.ToString(Session["CaptchaImageText"]), 200, 50, "Century Schoolbook"))
            {
                // Clear the response stream and write the bytes of the image
                Response.Clear();
                Response.ContentType = "image/jpeg";
                objCaptcha.Image.Save(Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }
}
