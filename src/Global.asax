<%@ Application Inherits="PersistDemo.Global" %>
