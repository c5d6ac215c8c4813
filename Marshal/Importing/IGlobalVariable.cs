using System.Data.Odbc;

namespace Marshal.Importing
{
    /// <summary>
    /// The names of the global variables an import statement can bind (ImportBoundElement.Element with eSource.GlobalVariable).
    /// </summary>
    public enum eGlobalVariables
    {
        Counter,
        Custom1,
        Custom2,
        Custom3,
        CustomBinary,
        ExecutionDateTime,
        FileGuid,
        FileMD5,
        FilePath,
        FileURI,
        FulltextText,
        FulltextBinary,
        FulltextType,
        Guid,
        MachineName,
        UserDomainName,
        UserName
    }

    /// <summary>
    /// A value that may be passed into SQL statements using an ODBC parameter.
    /// </summary>
    public interface IGlobalVariable
    {
        OdbcType Type { get; }
        object Value { get; }
    }
}
