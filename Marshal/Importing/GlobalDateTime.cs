using System;
using System.Data.Odbc;

namespace Marshal.Importing
{
    /// <summary>
    /// The time the import started; the same value for every statement of one import.
    /// </summary>
    public class GlobalDateTime : IGlobalVariable
    {
        private DateTime _value = DateTime.Now;

        public OdbcType Type
        {
            get { return OdbcType.DateTime; }
        }

        public object Value
        {
            get { return _value; }
        }
    }
}
