// STAND-IN: the System.Data.SqlClient classes that the two SqlMethods call, handing the work on to Npgsql and PostgreSQL
// (no SQL Server runs here). The framework's System.Data defines the same names, so this source is compiled into
// HCWebService.dll, where it takes their place (warning CS0436 is silenced for it).
// - The connection string keeps SQL Server's keywords (Data Source=host[,port], Initial Catalog, User Id, Password).
// - A stored-procedure command calls the PostgreSQL function of the same name with its parameters by name.
// - T-SQL in the text (ISNULL, TOP n, [name], NULLs first in ascending order) becomes PostgreSQL's.
// - Parameters go untyped, so PostgreSQL converts them where it compares or stores them, as SQL Server does;
//   the readers' getters convert the column's value (tinyint with GetByte, money with GetSqlMoney).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
	public sealed class SqlConnection : IDisposable
	{
		internal readonly NpgsqlConnection Connection;

		public SqlConnection(string connectionString)
		{
			DbConnectionStringBuilder sql = new DbConnectionStringBuilder { ConnectionString = connectionString };
			NpgsqlConnectionStringBuilder pg = new NpgsqlConnectionStringBuilder();
			string host = Value(sql, "Data Source", "Server");
			int comma = host.IndexOf(',');
			if (comma >= 0)
			{
				pg.Port = int.Parse(host.Substring(comma + 1).Trim());
				host = host.Substring(0, comma);
			}
			pg.Host = host.Split('\\')[0].Trim();
			pg.Database = Value(sql, "Initial Catalog", "Database");
			pg.Username = Value(sql, "User Id", "UID");
			pg.Password = Value(sql, "Password", "PWD");
			Connection = new NpgsqlConnection(pg.ConnectionString);
		}

		private static string Value(DbConnectionStringBuilder builder, string key, string other)
		{
			object value;
			if (builder.TryGetValue(key, out value) || builder.TryGetValue(other, out value)) return value.ToString();
			return string.Empty;
		}

		public void Open()
		{
			Connection.Open();
		}

		public void Dispose()
		{
			Connection.Dispose();
		}
	}

	public sealed class SqlParameter
	{
		public SqlParameter(string parameterName)
		{
			ParameterName = parameterName;
		}

		public string ParameterName { get; private set; }
		public object Value { get; set; }
	}

	public sealed class SqlParameterCollection
	{
		internal readonly List<SqlParameter> Items = new List<SqlParameter>();

		public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
		{
			SqlParameter parameter = new SqlParameter(parameterName);
			Items.Add(parameter);
			return parameter;
		}

		public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
		{
			return Add(parameterName, sqlDbType);
		}

		public void Clear()
		{
			Items.Clear();
		}
	}

	public sealed class SqlCommand : IDisposable
	{
		private readonly string _commandText;
		private readonly SqlConnection _connection;

		public SqlCommand(string cmdText, SqlConnection connection)
		{
			_commandText = cmdText;
			_connection = connection;
			CommandType = CommandType.Text;
			Parameters = new SqlParameterCollection();
		}

		public CommandType CommandType { get; set; }
		public SqlParameterCollection Parameters { get; private set; }

		private NpgsqlCommand Build()
		{
			NpgsqlCommand command = _connection.Connection.CreateCommand();
			List<string> arguments = new List<string>();
			foreach (SqlParameter parameter in Parameters.Items)
			{
				string name = parameter.ParameterName.TrimStart('@');
				arguments.Add(name + " => @" + name);
				command.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = Untyped(parameter.Value) });
			}
			if (CommandType == CommandType.StoredProcedure)
				command.CommandText = "SELECT * FROM " + _commandText + "(" + string.Join(", ", arguments) + ")";
			else
				command.CommandText = PostgreSql(_commandText);
			return command;
		}

		private static readonly string[][] TSql =
		{
			new[] { @"\bISNULL\s*\(", "COALESCE(" },
			new[] { @"\[(\w+)\]", "\"$1\"" },
			new[] { @"\bORDER BY (\w+)(\s*)$", "ORDER BY $1 NULLS FIRST$2" },
			new[] { @"^\s*SELECT\s+TOP\s+(\d+)(.*)$", "SELECT$2 LIMIT $1" }
		};

		private static string PostgreSql(string sql)
		{
			foreach (string[] rule in TSql)
				sql = Regex.Replace(sql, rule[0], rule[1], RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return sql;
		}

		// The value as SQL Server's text form, for PostgreSQL to convert to the type it compares with or stores into.
		private static object Untyped(object value)
		{
			if (value == null || value == DBNull.Value) return DBNull.Value;
			if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
			if (value is IFormattable) return ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
			return value.ToString();
		}

		public SqlDataReader ExecuteReader()
		{
			return new SqlDataReader(Build());
		}

		// A procedure that reports how many rows it wrote returns that number; otherwise -1, as with SET NOCOUNT ON.
		public int ExecuteNonQuery()
		{
			using (NpgsqlCommand command = Build())
			{
				if (CommandType != CommandType.StoredProcedure) return command.ExecuteNonQuery();
				object result = command.ExecuteScalar();
				return result is int ? (int)result : -1;
			}
		}

		public void Dispose()
		{
		}
	}

	public sealed class SqlDataReader : IDisposable
	{
		private readonly NpgsqlCommand _command;
		private readonly NpgsqlDataReader _reader;

		internal SqlDataReader(NpgsqlCommand command)
		{
			_command = command;
			_reader = command.ExecuteReader();
		}

		public bool Read()
		{
			return _reader.Read();
		}

		public int GetOrdinal(string name)
		{
			return _reader.GetOrdinal(name);
		}

		public bool IsDBNull(int i)
		{
			return _reader.IsDBNull(i);
		}

		public string GetString(int i)
		{
			return Convert.ToString(_reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
		}

		public Guid GetGuid(int i)
		{
			object value = _reader.GetValue(i);
			return value is Guid ? (Guid)value : new Guid(value.ToString());
		}

		public byte GetByte(int i)
		{
			return Convert.ToByte(_reader.GetValue(i));
		}

		public int GetInt32(int i)
		{
			return Convert.ToInt32(_reader.GetValue(i));
		}

		public double GetDouble(int i)
		{
			return Convert.ToDouble(_reader.GetValue(i));
		}

		public DateTime GetDateTime(int i)
		{
			return Convert.ToDateTime(_reader.GetValue(i));
		}

		public SqlMoney GetSqlMoney(int i)
		{
			return new SqlMoney(Convert.ToDecimal(_reader.GetValue(i)));
		}

		public void Dispose()
		{
			_reader.Dispose();
			_command.Dispose();
		}
	}
}
