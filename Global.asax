<%@ Application Codebehind="Global.asax.cs" Inherits="QuameNia.MvcApplication" Language="C#" %>
