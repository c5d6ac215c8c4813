<%@ WebService Language="C#" Class="Marshal.Repository.Publisher.Repository, Marshal.Repository.Publisher" %>
