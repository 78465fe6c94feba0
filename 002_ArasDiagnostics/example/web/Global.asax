<%@ Application Inherits="WebExample.Global" %>
