/*
 * Lists the destination database kinds and defines the disposable logging contract.
 */
namespace Dravodor.DatabaseConverter
{
    public enum DatabaseType
    {
        Undefined,
        Oracle,
        MySql,
        MSSQL
    }

    internal interface ILogger: System.IDisposable
    {
        void Log(string msg);
    }
}
