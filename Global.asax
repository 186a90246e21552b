<%@ Application Inherits="GarroNor.WebApiApplication" Language="C#" %>
