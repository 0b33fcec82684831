using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace FTP2Web
{
    /// <summary>
    /// The sign-in page: admins and FTP users sign in, and new FTP users register when allowed.
    /// </summary>
    public class Login : System.Web.UI.Page
    {
        #region Controls

        protected HtmlForm formLogin;
        protected TextBox txtUserName;
        protected RequiredFieldValidator rfvUserName;
        protected TextBox txtPassword;
        protected Button btnLogin;
        protected Label lblLoginError;
        protected Panel pnRegister;
        protected TextBox txtRegUserName;
        protected RequiredFieldValidator rfvRegUserName;
        protected RegularExpressionValidator revRegUserName;
        protected TextBox txtRegPassword;
        protected RequiredFieldValidator rfvRegPassword;
        protected TextBox txtRegPasswordConfirm;
        protected CompareValidator cvRegPasswordsMatch;
        protected System.Web.UI.WebControls.Image imgCaptcha;
        protected TextBox txtCaptcha;
        protected RequiredFieldValidator rfvCaptcha;
        protected Button btnRegister;
        protected Label lblRegisterError;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Shows the registration form only when registration is allowed
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            pnRegister.Visible = Global.AllowRegistration;
        }

        /// <summary>
        /// Signs in an admin against the web.config credentials or an FTP user against the account manager
        /// </summary>
        protected void btnLogin_Click(object sender, EventArgs e)
        {
            string name = txtUserName.Text.Trim();
            UserAccount user = Global.AccountManager.GetUser(name);
            AdminAccount admin = FormsAuthentication.Authenticate(name, txtPassword.Text) ? Global.AdminManager.GetAdmin(name) : null;

            if (admin != null || (user != null && !String.IsNullOrEmpty(user.Password) && user.Password == txtPassword.Text))
            {
                FormsAuthentication.RedirectFromLoginPage(admin != null ? admin.Name : user.Name, false);
            }
            else
            {
                lblLoginError.Text = "Wrong user name or password.";
            }
        }

        /// <summary>
        /// Registers a new FTP user when the captcha text is right and the name is free, then signs it in
        /// </summary>
        protected void btnRegister_Click(object sender, EventArgs e)
        {
            Page.Validate("Register");
            if (!Page.IsValid)
            {
                return;
            }

            string name = txtRegUserName.Text.Trim();
            string captchaText = Session["CaptchaImageText"] as string;

            if (captchaText == null || String.Compare(txtCaptcha.Text.Trim(), captchaText, true) != 0)
            {
                lblRegisterError.Text = "The text does not match the picture.";
            }
            else if (Global.AccountManager.GetUser(name) != null || Global.AdminManager.GetAdmin(name) != null)
            {
                lblRegisterError.Text = String.Format("The name '{0}' is already in use.", HttpUtility.HtmlEncode(name));
            }
            else
            {
                Global.AccountManager.AddUser(new UserAccount(0, name, txtRegPassword.Text, new List<string>()));
                FormsAuthentication.RedirectFromLoginPage(name, false);
            }
        }

        /// <summary>
        /// Puts a new random captcha text in the session on each view
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            if (pnRegister.Visible)
            {
                const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                Random random = new Random();
                char[] text = new char[5];

                for (int i = 0; i < text.Length; i++)
                {
                    text[i] = letters[random.Next(letters.Length)];
                }

                Session["CaptchaImageText"] = new string(text);
                imgCaptcha.ImageUrl = String.Format("~/FTP2Web.aspx?{0}", DateTime.Now.Ticks);
            }
        }

        #endregion
    }
}
