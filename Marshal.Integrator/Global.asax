<%@ Application Inherits="Marshal.Integrator.Global" Language="C#" %>
