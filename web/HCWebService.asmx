<%@ WebService Language="C#" Class="HCWebService.HCWebService" %>
