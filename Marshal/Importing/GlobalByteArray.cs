using System;
using System.Data.Odbc;

namespace Marshal.Importing
{
    /// <summary>
    /// A binary value that may be passed into SQL statements using an ODBC parameter.
    /// </summary>
    public class GlobalByteArray : IGlobalVariable
    {
        private byte[] _value;

        public GlobalByteArray(byte[] value)
        {
            _value = value;
        }

        public OdbcType Type
        {
            get { return OdbcType.VarBinary; }
        }

        public object Value
        {
            get
            {
                if (_value == null)
                {
                    return DBNull.Value;
                }
                return _value;
            }
        }
    }
}
