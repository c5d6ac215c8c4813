namespace Marshal
{
    /// <summary>
    /// The column and parameter types of the JSON router's protocol: the JDBC type codes
    /// (java.sql.Types). Undefined stands for a type the router did not give.
    /// </summary>
    public enum SqlType
    {
        Undefined = 0,
        Bit = -7,
        Boolean = 16,
        SmallInt = 5,
        Integer = 4,
        BigInt = -5,
        Float = 6,
        Real = 7,
        Double = 8,
        Numeric = 2,
        Decimal = 3,
        VarChar = 12,
        Date = 91,
        Time = 92,
        Timestamp = 93,
        Binary = -2,
        VarBinary = -3,
        LongVarBinary = -4
    }
}
