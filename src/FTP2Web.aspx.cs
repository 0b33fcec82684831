/*
 * Draws the text stored in the session under "CaptchaImageText" into a 200 by 50 image and sends
 * it as this page's JPEG response.
 */
using System;

namespace FTP2Web
{
    public partial class Captcha : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm formCaptcha;

        protected void Page_Load(object sender, EventArgs e)
        {

            // The using block disposes the captcha once its image has been written to the output
            // stream.
            using (CaptchaImage captcha = new CaptchaImage(Convert.ToString(Session["CaptchaImageText"]), 200, 50, "Century Schoolbook"))
            {
                // Clear the response stream and write the bytes of the image
                Response.Clear();
                Response.ContentType = "image/jpeg";
                captcha.Image.Save(Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }
}
