using System;
using System.Data.Odbc;
using System.Globalization;

namespace Marshal
{
	/// <summary>
	/// One value of a row, with the .NET type it has or, for a null value, the type it stands for.
	/// Rows are dictionaries of these keyed by lower-case column name.
	/// </summary>
	public class QryData
	{
		private object _value;
		private Type _dataType;

		/// <summary>
		/// The type is taken from the value; a null value gets typeof(object).
		/// </summary>
		public QryData(object value) : this(value, value != null ? value.GetType() : typeof(object))
		{
		}

		public QryData(object value, Type dataType)
		{
			_value = value;
			_dataType = dataType;
		}

		/// <summary>
		/// Setting a value that is not null also sets DataType to its type.
		/// </summary>
		public object Value
		{
			get { return _value; }
			set
			{
				_value = value;
				if (value != null)
					_dataType = value.GetType();
			}
		}

		public Type DataType { get { return _dataType; } }

		/// <summary>
		/// The value to hand to a database parameter: null becomes DBNull.
		/// </summary>
		public object DBValue { get { return _value ?? DBNull.Value; } }

		private bool IsNull { get { return _value == null || _value is DBNull; } }

		/// <summary>
		/// Null and DBNull give "" and a byte array gives its Base64 text. With xmlFormat, dates,
		/// booleans and numbers are written as XML Schema writes them (2020-05-01T10:00:00, true,
		/// 1.5), independent of the culture; otherwise with ToString.
		/// </summary>
		public string ValueAsString(bool xmlFormat)
		{
			if (IsNull)
				return "";
			if (_value is byte[])
				return Convert.ToBase64String((byte[])_value);
			if (xmlFormat)
			{
				if (_value is DateTime)
					return ((DateTime)_value).ToString("s", CultureInfo.InvariantCulture);
				if (_value is bool)
					return ((bool)_value) ? "true" : "false";
				if (_value is IFormattable)
					return ((IFormattable)_value).ToString(null, CultureInfo.InvariantCulture);
			}
			return _value.ToString();
		}

		/// <summary>
		/// Compares the value with a constant written as text: the constant is converted to the
		/// value's type (invariant culture) when it can be, otherwise both are compared as text. A
		/// null value sorts before any constant.
		/// </summary>
		public int CompareTo(string value)
		{
			if (IsNull)
				return value == null ? 0 : -1;
			if (value == null)
				return 1;
			if (_value is IComparable && !(_value is string))
			{
				try
				{
					return ((IComparable)_value).CompareTo(Convert.ChangeType(value, _value.GetType(), CultureInfo.InvariantCulture));
				}
				catch (Exception)
				{
				}
			}
			return string.Compare(ValueAsString(false), value);
		}

		public OdbcType GetOdbcType()
		{
			Type t = _dataType;
			if (t == typeof(string)) return OdbcType.NVarChar;
			if (t == typeof(int)) return OdbcType.Int;
			if (t == typeof(long)) return OdbcType.BigInt;
			if (t == typeof(short)) return OdbcType.SmallInt;
			if (t == typeof(byte)) return OdbcType.TinyInt;
			if (t == typeof(bool)) return OdbcType.Bit;
			if (t == typeof(DateTime)) return OdbcType.DateTime;
			if (t == typeof(decimal)) return OdbcType.Decimal;
			if (t == typeof(double)) return OdbcType.Double;
			if (t == typeof(float)) return OdbcType.Real;
			if (t == typeof(Guid)) return OdbcType.UniqueIdentifier;
			if (t == typeof(byte[])) return OdbcType.VarBinary;
			return OdbcType.NVarChar;
		}

		/// <summary>
		/// The JDBC type the JSON router is told for this value.
		/// </summary>
		public SqlType GetSqlType()
		{
			Type t = _dataType;
			if (t == typeof(string)) return SqlType.VarChar;
			if (t == typeof(int)) return SqlType.Integer;
			if (t == typeof(long)) return SqlType.BigInt;
			if (t == typeof(short)) return SqlType.SmallInt;
			if (t == typeof(bool)) return SqlType.Boolean;
			if (t == typeof(DateTime)) return SqlType.Timestamp;
			if (t == typeof(decimal)) return SqlType.Decimal;
			if (t == typeof(double)) return SqlType.Double;
			if (t == typeof(float)) return SqlType.Real;
			if (t == typeof(byte[])) return SqlType.VarBinary;
			return SqlType.VarChar;
		}

		/// <summary>
		/// The value as a JSON literal: null, true, 12, 1.5, or a quoted and escaped string (dates
		/// in ISO form, byte arrays in Base64).
		/// </summary>
		public string JSONValue()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(IsNull ? null : _value);
		}
	}
}
