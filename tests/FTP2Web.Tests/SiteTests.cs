/*
 * Drives the sign-in page of one shared started site through cookie-keeping browsers. Sign-in
 * sends the admin and an FTP user to their panels and refuses a wrong password. Registration needs
 * the captcha text, which is read from the captcha picture by OCR. Each test opens its own
 * browser, but all of them share the fixture's site and its App_Data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FTP2Web.Tests
{
    /// <summary>
    /// One started site with an FTP user "alice" (password "alice-pwd") for the sign-in tests.
    /// </summary>
    public sealed class SignInSite : Site
    {
        /// <summary>
        /// Adds the FTP user row to accounts.xml before the site starts, so the started site
        /// already has it.
        /// </summary>
        public SignInSite() : base(s => s.AddRow("accounts.xml", "user", "name", "alice", "password", "alice-pwd")) { }
    }

    public class SiteTests : IClassFixture<SignInSite>
    {
        private readonly Site site;

        public SiteTests(SignInSite fixture)
        {
            site = fixture;
        }

        [Fact]
        public void AdminSignsInToTheAdminPanel()
        {
            Page page;
            site.SignIn("ADMIN", "ftp2web", out page);
            Assert.EndsWith("/AdminPanel.aspx", page.Url);
            Assert.Contains("<b>admin!</b>", page.Html);
        }

        [Fact]
        public void FtpUserSignsInToTheUserPanel()
        {
            Page page;
            site.SignIn("alice", "alice-pwd", out page);
            Assert.EndsWith("/Default.aspx", page.Url);
            Assert.Contains("alice!", page.Html);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            Page page;
            Browser browser = site.SignIn("alice", "wrong", out page);
            Assert.Contains("Wrong user name or password.", page.Html);
            // Without a sign-in, asking for Default.aspx ends on the sign-in page.
            Assert.Contains("Login.aspx", browser.Get("Default.aspx").Url);
        }

        [Fact]
        public void RegistrationWithAWrongCaptchaTextIsRefused()
        {
            Browser browser = site.NewBrowser();
            // The digit 1 is outside the characters Read can return, so this answer cannot be an
            // OCR reading of the picture.
            Page page = Register(browser, browser.Get("Login.aspx"), "bob", "11111");
            Assert.Contains("The text does not match the picture.", page.Html);
            // The refused registration must not have written a user row.
            Assert.DoesNotContain("<name>bob</name>", File.ReadAllText(Path.Combine(site.Root, "App_Data", "accounts.xml")));
        }

        [Fact]
        public void RegistrationWithTheCaptchaTextSignsTheNewUserInButNotUnderAnAdminsName()
        {
            Page page = null;
            string name = "Admin";
            // OCR can misread the picture, so each try uses a fresh browser, up to 30 times, until
            // one ends on Default.aspx.
            for (int i = 0; i < 30 && (page == null || !page.Url.EndsWith("/Default.aspx")); i++)
            {
                Browser attempt = site.NewBrowser();
                Page form = attempt.Get("Login.aspx");
                // The picture is fetched by the same browser, with the same cookies, that loaded
                // the form it answers.
                string text = Read(attempt.Get("FTP2Web.aspx").Body);
                attempt.Get("favicon.ico"); // as a browser asks for the page's icon
                page = Register(attempt, form, name, text);
                // Tries start with the name Admin and switch to carol only once the page says
                // Admin is taken.
                if (page.Html.Contains("The name 'Admin' is already in use.")) name = "carol";
            }
            // Passing proves the Admin name was refused before carol registered.
            Assert.Equal("carol", name);
            Assert.EndsWith("/Default.aspx", page.Url);
            Assert.Contains("<name>carol</name>", File.ReadAllText(Path.Combine(site.Root, "App_Data", "accounts.xml")));
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "carol")));
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            Page page;
            Browser browser = site.SignIn("alice", "alice-pwd", out page);
            browser.Get("Login.aspx");
            // While signed in, the captcha URL answers with a JPEG.
            Assert.Equal("image/jpeg", browser.Get("FTP2Web.aspx").ContentType);
            browser.Get("Logout.aspx", false);
            // After Logout.aspx, fetched without following its redirect, OCR reads nothing from
            // the same URL's body.
            Assert.Equal("", Read(browser.Get("FTP2Web.aspx").Body));
        }

        /// <summary>
        /// Posts the registration form of the sign-in page.
        /// </summary>
        private static Page Register(Browser browser, Page form, string name, string captcha)
        {
            // Both password fields get the same name-derived value, so the passwords always match.
            return browser.Submit(form, "btnRegister", "txtRegUserName", name,
                "txtRegPassword", "pwd-" + name, "txtRegPasswordConfirm", "pwd-" + name, "txtCaptcha", captcha);
        }

        /// <summary>
        /// Reads the captcha picture as a person would: cleaned up by ImageMagick, read by tesseract.
        /// </summary>
        private static string Read(byte[] jpeg)
        {
            // ImageMagick takes the JPEG from stdin, makes it gray, enlarges it threefold, then
            // blurs and thresholds it to black and white. It pipes the result as a PNG to
            // tesseract, which reads a single line (psm 7) limited to the whitelisted characters.
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c \"convert jpg:- -colorspace gray -resize 300% -blur 0x3 " +
                "-threshold 75% png:- | tesseract stdin stdout --psm 7 -c tessedit_char_whitelist=ABCDEFGHJKLMNPQRSTUVWXYZ23456789\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Stdin is closed after the picture so convert sees its end, and stdout is read to
                // the end before waiting for the process.
                process.StandardInput.BaseStream.Write(jpeg, 0, jpeg.Length);
                process.StandardInput.Close();
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Tesseract ends its output with whitespace, so all whitespace is stripped.
                return Regex.Replace(text, @"\s", "");
            }
        }
    }
}
