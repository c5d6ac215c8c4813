<%@ WebService Language="C#" Class="Marshal.Integrator.IIntegrate, Marshal.Integrator" %>
