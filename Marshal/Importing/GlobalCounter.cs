using System.Data.Odbc;

namespace Marshal.Importing
{
    /// <summary>
    /// A counter that gives the next number (1, 2, 3, ...) each time its value is read.
    /// </summary>
    public class GlobalCounter : IGlobalVariable
    {
        private int _counter = 0;

        public OdbcType Type
        {
            get { return OdbcType.Int; }
        }

        public object Value
        {
            get { return ++_counter; }
        }
    }
}
