using System;
using System.Data.Odbc;

namespace Marshal.Importing
{
    /// <summary>
    /// A new GUID made once per import; the same value for every statement of one import.
    /// </summary>
    public class GlobalGuid : IGlobalVariable
    {
        private Guid _value = Guid.NewGuid();

        public OdbcType Type
        {
            get { return OdbcType.UniqueIdentifier; }
        }

        public object Value
        {
            get { return _value; }
        }
    }
}
