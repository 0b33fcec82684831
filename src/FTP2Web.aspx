<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="FTP2Web.aspx.cs" Inherits="FTP2Web.Captcha" EnableViewState="false" %><form id="formCaptcha" runat="server"></form>
