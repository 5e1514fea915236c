/*
 * Abstracts provider-specific ADO.NET object creation (connection, command, adapter, parameter)
 * behind one interface.
 */
using System.Data;

namespace DBTool
{
    public interface IDBCaseAction
    {
        IDbConnection GetConnection(string connectString);
        IDbCommand GetCommand();
        IDbDataAdapter GetDataAdapter();
        IDataParameter CreateParameter(string name, object value);
    }
}
