using System;
using System.Data.Odbc;


namespace Marshal.Importing
{
    /// <summary>
    /// A simple IGlobalVariable implementation for text values that may be passed into SQL statements using an ODBC parameter.
    /// </summary>
    public class GlobalString : IGlobalVariable
    {
        /// <summary>
        /// The text value being wrapped by this class.  This will be null if the global variable has not yet been initialized.
        /// </summary>
        private string _value;

        /// <summary>
        /// Creates a new GlobalString with an initial value.
        /// </summary>
        /// <param name="value">The text value to initialize this object with.</param>
        public GlobalString(string value)
        {
            // Null is accepted here and leaves the variable unset.
            _value = value;
        }

        /// <summary>
        /// Gets the type of the variable that this object represents.  This variable is always NVarChar.
        /// </summary>
        public OdbcType Type
        {
            get { return OdbcType.NVarChar;  }
        }

        /// <summary>
        /// Gets a generic C# object representation of this global variable.  This is the _value private field, or DBNull.Value
        /// if the variable hasn't been set yet.
        /// </summary>
        public object Value
        {
            get
            {
                // ODBC parameters cannot carry a C# null, so an unset value is reported as
                // DBNull.Value, which the database receives as SQL NULL.
                if (_value == null)
                {
                    return DBNull.Value;
                }
                // An empty string is not null, so it passes through as an empty NVarChar value
                // rather than SQL NULL.
                return _value;
            }
        }

    }
}
