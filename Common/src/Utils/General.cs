using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace Utils
{
	public delegate void ErrorCallback(Tracing.Entry Entry);

	public class General
	{
		/// <summary>
		/// The file extension, without the dot, for a MIME type that WebFetchRequest accepts;
		/// parameters such as "; charset=utf-8" are ignored, and any other type gives "".
		/// </summary>
		public static string MIME2Extension(string sMime)
		{
			switch (sMime.Split(';')[0].Trim().ToLower())
			{
				case "text/html":			return "html";
				case "text/plain":			return "txt";
				case "application/rtf":		return "rtf";
				case "application/msword":	return "doc";
				default:					return string.Empty;
			}
		}

		/// <summary>
		/// The PostgreSQL database named by the host program's App.config, appSettings key
		/// "ConnectionString".
		/// </summary>
		public class DataBase
		{
			/// <summary>
			/// Calls the procedure with the values as its parameters, in their order, and returns
			/// the ID of the row it saved.
			/// </summary>
			public static int ExecStoredProc(string sName, params object[] Values)
			{
				using (NpgsqlConnection Connection = new NpgsqlConnection(ConfigurationManager.AppSettings["ConnectionString"]))
				using (NpgsqlCommand Command = new NpgsqlCommand(sName, Connection))
				{
					Command.CommandType = CommandType.StoredProcedure;
					foreach (object Value in Values)
						Command.Parameters.Add(new NpgsqlParameter(null, Value));

					Connection.Open();
					return Convert.ToInt32(Command.ExecuteScalar());
				}
			}
		}
	}
}
