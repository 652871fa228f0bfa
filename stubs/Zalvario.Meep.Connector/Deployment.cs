// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace Zalvario.Meep.Connector
{
	/// <summary>
	/// The host's database objects, and the helpers that connectors deploy their own with.
	/// </summary>
	public abstract class Deployment
	{
		public static readonly string GenerateUnappliedRecords = "MeepGenerateUnappliedRecords";
		public static readonly string CreateBulkPayment = "MeepCreateBulkPayment";
		private const string DynamicConfigurationTable = "MEEP_DynamicConfiguration";

		/// <summary>
		/// Runs sql when the current database has no table of that name.
		/// </summary>
		protected static void CreateTable(SqlConnection conx, string name, string sql)
		{
			if ((int)Execute(conx, "select count(*) from sys.tables where name = @name", name) == 0)
				Execute(conx, sql, name);
		}

		protected static void CreateTrigger(SqlConnection conx, string name, string sql)
		{
			Execute(conx, "if object_id(@name, 'TR') is not null drop trigger " + name, name);
			Execute(conx, sql, name);
		}

		protected static void CreateProcedure(SqlConnection conx, string name, string sql)
		{
			Execute(conx, "if object_id(@name, 'P') is not null drop procedure " + name, name);
			Execute(conx, sql, name);
		}

		/// <summary>
		/// The Key=Value lines of a text file.
		/// </summary>
		protected static Dictionary<string, string> ReadConfigFile(string path)
		{
			var dict = new Dictionary<string, string>();
			foreach (var line in File.ReadAllLines(path))
			{
				var at = line.IndexOf('=');
				if (at > 0) dict[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
			}
			return dict;
		}

		protected static void CreateGenerateUnappliedRecords(SqlConnection conx)
		{
			var sql = "CREATE PROCEDURE dbo." + GenerateUnappliedRecords + " (@fileId int, @Message varchar(1000) output) as" + Environment.NewLine +
					  "set @Message = ''" + Environment.NewLine;
			CreateProcedure(conx, GenerateUnappliedRecords, sql);
		}

		protected static void CreateDefaultTriggerVendorInsert(SqlConnection conx)
		{
			var sql = "CREATE TRIGGER dbo.MEEP_VendorInsert on dbo.PM00200 after insert as" + Environment.NewLine +
					  "insert into dbo.MEEP_VendorEnrollment (MEEP_ConfigurationId, VENDORID, MEEP_EnrollmentStatus, MEEP_StatusDate, MEEP_VendorVcardLimit, MEEP_Suspended)" + Environment.NewLine +
					  "select (select top 1 MEEP_ConfigurationId from dbo.MEEP_Configuration_SETP), VENDORID, 0, getdate(), 0, 0" + Environment.NewLine +
					  "  from inserted" + Environment.NewLine +
					  " where VENDORID not in (select VENDORID from dbo.MEEP_VendorEnrollment)" + Environment.NewLine;
			CreateTrigger(conx, "MEEP_VendorInsert", sql);
		}

		protected static void CreateDefaultTriggerVendorAddressInsert(SqlConnection conx)
		{
			var sql = "CREATE TRIGGER dbo.MEEP_VendorAddressInsert on dbo.PM00300 after insert as" + Environment.NewLine +
					  "update dbo.MEEP_VendorEnrollment set MEEP_StatusDate = getdate()" + Environment.NewLine +
					  " where VENDORID in (select VENDORID from inserted)" + Environment.NewLine;
			CreateTrigger(conx, "MEEP_VendorAddressInsert", sql);
		}

		protected static void CreateDefaultTriggerVendorDelete(SqlConnection conx)
		{
			var sql = "CREATE TRIGGER dbo.MEEP_VendorDelete on dbo.PM00200 after delete as" + Environment.NewLine +
					  "delete dbo.MEEP_VendorEnrollment" + Environment.NewLine +
					  " where VENDORID in (select VENDORID from deleted)" + Environment.NewLine;
			CreateTrigger(conx, "MEEP_VendorDelete", sql);
		}

		protected static void CreateTableDynamicConfiguration(SqlConnection conx)
		{
			var sql = "Create Table dbo." + DynamicConfigurationTable + Environment.NewLine +
					  "( Name varchar(100) Primary Key" + Environment.NewLine +
					  ", Value varchar(1000)" + Environment.NewLine +
					  ")" + Environment.NewLine;
			CreateTable(conx, DynamicConfigurationTable, sql);
		}

		/// <summary>
		/// Loads Data/MeepConfig_dbName.txt beside the connector, if present, into the dynamic configuration, then deletes it.
		/// </summary>
		protected static void LoadGlobalConfiguration(SqlConnection conx, string dbName)
		{
			var currDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var path = Path.Combine(currDir, "Data", "MeepConfig_" + dbName + ".txt");
			if (!File.Exists(path)) return;

			var sql = "delete dbo." + DynamicConfigurationTable + " where Name = @name" + Environment.NewLine +
					  "insert into dbo." + DynamicConfigurationTable + " (Name, Value) values (@name, @value)" + Environment.NewLine;
			foreach (var pair in ReadConfigFile(path))
				Execute(conx, sql, pair.Key, pair.Value);
			File.Delete(path);
		}

		private static object Execute(SqlConnection conx, string sql, string name, string value = null)
		{
			using (var cmd = conx.CreateCommand())
			{
				if (conx.State != ConnectionState.Open) conx.Open();
				cmd.CommandText = sql;
				cmd.Parameters.AddWithValue("@name", name);
				if (value != null) cmd.Parameters.AddWithValue("@value", value);
				return cmd.ExecuteScalar();
			}
		}
	}
}
