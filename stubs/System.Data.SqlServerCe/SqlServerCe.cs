// SQL Server Compact 4.0 (System.Data.SqlServerCe) のスタブ: サービスが呼ぶメンバーだけを持ち、実際の処理は Mono.Data.Sqlite (SQLite) に渡す。.sdf ファイルは SQLite のデータベースファイルとして読む。
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Unlike the real SqlCeConnection, which is a disposable DbConnection, this stub has no
    /// Dispose and cannot sit in a using block.
    /// </summary>
    public class SqlCeConnection
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            // SQL Server Compact と同じく、存在しないファイルは作らずにエラーとする
            Connection = new SqliteConnection(connectionString + ";FailIfMissing=True");
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public SqlCeTransaction BeginTransaction()
        {
            return new SqlCeTransaction(Connection.BeginTransaction());
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(Connection.CreateCommand());
        }
    }

    public class SqlCeTransaction
    {
        internal readonly DbTransaction Transaction;

        internal SqlCeTransaction(DbTransaction transaction)
        {
            Transaction = transaction;
        }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }
    }

    public class SqlCeCommand
    {
        private readonly DbCommand _command;
        private SqlCeTransaction _transaction;

        internal SqlCeCommand(DbCommand command)
        {
            _command = command;
        }

        public SqlCeTransaction Transaction
        {
            get { return _transaction; }
            set
            {
                _transaction = value;
                _command.Transaction = value == null ? null : value.Transaction;
            }
        }

        public string CommandText
        {
            get { return _command.CommandText; }
            set { _command.CommandText = value; }
        }

        public int ExecuteNonQuery()
        {
            // SQLite runs the statements of a semicolon-separated text in turn, whereas SQL Server
            // Compact accepts one statement per command.
            return _command.ExecuteNonQuery();
        }
    }

    public class SqlCeDataAdapter : IDisposable
    {
        private readonly SqliteDataAdapter _adapter;

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection selectConnection)
        {
            _adapter = new SqliteDataAdapter(selectCommandText, selectConnection.Connection);
        }

        public int Fill(DataSet dataSet)
        {
            return _adapter.Fill(dataSet);
        }

        public void Dispose()
        {
            _adapter.Dispose();
        }
    }
}
