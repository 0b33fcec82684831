<%@ Application Codebehind="Global.asax.cs" Inherits="FTP2Web.Global" Language="C#" %>
