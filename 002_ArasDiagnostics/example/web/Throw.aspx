<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        throw new InvalidOperationException("The example page failed", new ArgumentException("Inner cause of the failure"));
    }
</script>
