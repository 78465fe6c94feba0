<%@ Page Language="C#" %>
<%@ Register TagPrefix="inn" Namespace="Aras.Izenda.Reporting" Assembly="Aras.Izenda.Reporting" %>
<html><body><form runat="server"><inn:ReportDesigner ID="designer" runat="server" /></form></body></html>
