<%@ Page Language="C#" %>
<%@ Register TagPrefix="tej" Namespace="CalvoTia.WebTej" Assembly="WebTej" %>
<html>
<body>
  <form runat="server">
    <tej:WebTej ID="Tej1" runat="server" Width="600" Height="400" Data="{\rtf1 Hello from WebTej}" />
    <input type="submit" value="Save" onclick="SaveTej1()" />
  </form>
</body>
</html>
