namespace Marshal.Parsing
{
    /// <summary>
    /// Implement this base class to get basic functionality for your custom code.
    /// </summary>
    public class CustomParserBase : ICustomParser
    {
        public void Execute(ParserData data)
		{
            this.Run(data);
		}

        /// <summary>
        /// Override this to do the work; the default does nothing. Execute forwards here, so the
        /// reflective call reaches the override.
        /// </summary>
        public virtual void Run(IParserData data)
        {
        }
    }
}
