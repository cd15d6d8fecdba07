// Stand-in for System.Data.SqlClient (SQL Server's client), which this machine can't use: the
// product database is a PostgreSQL database here (stubs/importad.sql). Only the members that Db
// calls, each handing on to Npgsql. The connection string keeps SQL Server's keys.
using System;
using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
  public class SqlConnection : IDisposable
  {
    internal readonly NpgsqlConnection Connection;

    static SqlConnection()
    {
      // SQL Server's datetime has no time zone: take every DateTime as it comes, whatever its Kind.
      AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    /// <summary>
    /// Reads Data Source (a "host\instance" name keeps the host), Initial Catalog, Integrated
    /// Security, User ID and Password. Integrated Security logs in as the account running the
    /// program: for a local data source through PostgreSQL's peer authentication on its socket.
    /// </summary>
    public SqlConnection(string connectionString)
    {
      var sql = new DbConnectionStringBuilder { ConnectionString = connectionString };
      var pg = new NpgsqlConnectionStringBuilder();
      string host = Get(sql, "Data Source") ?? "localhost";
      host = host.Split('\\')[0];
      if (Get(sql, "User ID") == null)
      {
        if (host == "." || host == "(local)" || host.ToLower() == "localhost") host = "/var/run/postgresql";
        pg.Username = Environment.UserName;
      }
      else
      {
        pg.Username = Get(sql, "User ID");
        pg.Password = Get(sql, "Password");
      }
      pg.Host = host;
      pg.Database = Get(sql, "Initial Catalog");
      Connection = new NpgsqlConnection(pg.ConnectionString);
    }

    static string Get(DbConnectionStringBuilder b, string key)
    {
      object value;
      return b.TryGetValue(key, out value) ? value.ToString() : null;
    }

    public void Open() { Connection.Open(); }

    public void Dispose() { Connection.Dispose(); }
  }

  public class SqlCommand : IDisposable
  {
    readonly NpgsqlCommand Command;

    public SqlCommand(string commandText, SqlConnection connection)
    {
      Command = new NpgsqlCommand(commandText, connection.Connection);
      Parameters = new SqlParameterCollection(Command.Parameters);
    }

    public SqlParameterCollection Parameters { get; private set; }

    public int ExecuteNonQuery() { return Command.ExecuteNonQuery(); }

    public object ExecuteScalar() { return Command.ExecuteScalar(); }

    public SqlDataReader ExecuteReader() { return new SqlDataReader(Command.ExecuteReader()); }

    public void Dispose() { Command.Dispose(); }
  }

  public class SqlParameterCollection
  {
    readonly NpgsqlParameterCollection Parameters;

    internal SqlParameterCollection(NpgsqlParameterCollection parameters) { Parameters = parameters; }

    public void AddWithValue(string parameterName, object value)
    {
      Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
    }
  }

  public class SqlDataReader : IDisposable
  {
    readonly NpgsqlDataReader Reader;

    internal SqlDataReader(NpgsqlDataReader reader) { Reader = reader; }

    public bool Read() { return Reader.Read(); }

    public int FieldCount { get { return Reader.FieldCount; } }

    public object this[int i] { get { return Reader.GetValue(i); } }

    public bool IsDBNull(int i) { return Reader.IsDBNull(i); }

    public void Dispose() { Reader.Dispose(); }
  }
}
