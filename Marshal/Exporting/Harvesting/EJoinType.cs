namespace Marshal.Exporting.Harvesting
{
    /// <summary>
    /// How a ComposedStmt.Join joins its table: INNER JOIN or LEFT OUTER JOIN.
    /// </summary>
    public enum EJoinType
    {
        Inner,
        LeftOuter
    }
}
