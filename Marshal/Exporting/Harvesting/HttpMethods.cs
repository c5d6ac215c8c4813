namespace Marshal.Exporting.Harvesting
{
    /// <summary>
    /// The http method of a web request. The names are the request method and the file format.
    /// </summary>
    public enum HttpMethods
    {
        GET,
        POST
    }
}
