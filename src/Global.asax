<%@ Application Inherits="ApplicationUpdate.Global" Language="C#" %>
