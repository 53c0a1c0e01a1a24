<%@ Page Language="C#" AutoEventWireup="false" Inherits="PersistDemo.PersistPage" %>
<html>
<body>
<form runat="server">
<% RenderError(); %>
<p>Category: <asp:TextBox id="TbxCategory" runat="server" /></p>
<p>Subcategory: <asp:TextBox id="TbxSubcategory" runat="server" /></p>
<p>Images per page: <asp:TextBox id="TbxPerPage" runat="server" /></p>
<p>Connection string: <asp:TextBox id="TbxConnect" runat="server" /></p>
<p>Visit: <asp:TextBox id="TbxVisit" runat="server" /></p>
<p>Application value: <asp:TextBox id="TbxApp" runat="server" /></p>
<p>Elapsed seconds: <asp:TextBox id="TbxElapsed" runat="server" /></p>
<p><asp:CheckBox id="CbxDebug" runat="server" Text="Debug output" /></p>
<p><asp:Button id="ButnSubmit" runat="server" Text="Submit" /></p>
</form>
</body>
</html>
