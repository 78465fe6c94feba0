<%@ Page Language="C#" %>
<%-- The report engine's response server; requests reach it once the reporting start has run. --%>
<html><body>Reporting</body></html>
