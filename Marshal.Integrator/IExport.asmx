<%@ WebService Language="C#" Class="Marshal.Integrator.IExport, Marshal.Integrator" %>
