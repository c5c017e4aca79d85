<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="ApplicationUpdate.Default" %>

<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Application Update</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3>Releases</h3>
        <asp:Repeater ID="rptr_versionNo" runat="server">
            <ItemTemplate>
                <div>Release <%# Eval("VersionNo") %> (<%# Eval("ReleaseDate") %>)</div>
            </ItemTemplate>
        </asp:Repeater>
        <p>Newest release: <asp:Label ID="lb_verAvailable" runat="server" /></p>
        <asp:Repeater ID="rptr_clientInfo" runat="server">
            <ItemTemplate>
                <p>Your version: <span class="clientversionno"><%# Eval("clientversionno") %></span></p>
            </ItemTemplate>
        </asp:Repeater>
        <asp:HiddenField ID="hdn_currversion" runat="server" />
        <asp:LinkButton ID="lnkbtn_Update" runat="server" OnClick="lnkbtn_Update_Click">Update</asp:LinkButton>
    </form>
</body>
</html>
