<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Error.aspx.cs" Inherits="ApplicationUpdate.Error" %>

<!DOCTYPE html>
<html>
<head>
    <title>Error</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>Sorry, an error occurred while updating. Please try again or contact support.</p>
    </form>
</body>
</html>
