/*
 * Keeps the remote bank account table and the checkbook setup in step.
 * RebuildRemoteBankAccountsTable replaces the table with a single row, building the SQL through
 * InitializeSqlQuery and running it with FlushQuery on the caller's command. UpdateCheckbooks
 * copies the account fields into each checkbook by joining on the account id.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Zalvario.Meep.Connector.QuanoRen.Mps;

namespace Zalvario.Meep.Connector.QuanoRen
{
	public class RemoteBankAccount : IRemoteBankAccount
	{
		/// <summary>
		/// These values are stored as MEEP_Bank_Account_Id, and GetFundingType treats -2 as bulk
		/// and any other id as individual.
		/// </summary>
		public enum AccountFundingType
		{
			Individual = -1,
			Bulk = -2
		}

		public void UpdateCheckbooks(SqlCommand command)
		{
			// Checkbooks with no matching account row are reset to id 0 with type and limit 0,
			// because the left join leaves the rb columns null.
			var sqlStatement =
				"update cb" + Environment.NewLine +
				"   set MEEP_Bank_Account_Id = isnull (rb.MEEP_Bank_Account_Id, 0)" + Environment.NewLine +
				"     , MEEP_VcardAccountType = ISNULL (rb.MEEP_VcardAccountType, 0)" + Environment.NewLine +
				"	 , MEEP_VcardCreditLimit = ISNULL (rb.MEEP_VcardCreditLimit, 0)" + Environment.NewLine +
				"from dbo.MEEP_ConfigCheckbook_SETP cb" + Environment.NewLine +
				"left join dbo.MEEP_RemoteBankAcc_MSTR rb on rb.MEEP_Bank_Account_Id = cb.MEEP_Bank_Account_Id " + Environment.NewLine;
			command.CommandText = sqlStatement;
			command.ExecuteNonQuery();
		}

		public void RebuildRemoteBankAccountsTable(CompanyConfiguration company, SqlCommand command)
		{
			var sqlStr = InitializeSqlQuery(true, out var sep, out var paramCount);
			// paramCount starts at 0, so this row uses suffix 1 (@AcctId1 through @CreditLimit1)
			// and runs after the delete in the same batch.
			sqlStr.AppendLine(sep + $" (@AcctId{++paramCount}, @AcctName{paramCount}, @BankName{paramCount}, @AccountType{paramCount}, @CreditLimit{paramCount})");
			command.Parameters.AddWithValue($"@AcctId{paramCount}", (int)AccountFundingType.Individual);
			command.Parameters.AddWithValue($"@AcctName{paramCount}", "QuanoRen");
			command.Parameters.AddWithValue($"@BankName{paramCount}", "QuanoRen");
			command.Parameters.AddWithValue($"@AccountType{paramCount}", 3);
			command.Parameters.AddWithValue($"@CreditLimit{paramCount}", 0);
			FlushQuery(command, sqlStr);
		}

		#region Private methods

		private static StringBuilder InitializeSqlQuery(bool initial, out string sep, out int rowCount)
		{
			var sb = new StringBuilder();
			if (initial) sb.AppendLine($"delete from dbo.MEEP_RemoteBankAcc_MSTR");
			sb.AppendLine($"insert into dbo.MEEP_RemoteBankAcc_MSTR (MEEP_Bank_Account_Id, MEEP_Bank_Account_Name, MEEP_Bank_Name, MEEP_VcardAccountType, MEEP_VcardCreditLimit)");
			sep = "values ";
			rowCount = 0;
			return sb;
		}

		/// <summary>
		/// Execute the currently built query, discarding the built command and data.
		/// </summary>
		/// <param name="command">The SqlCommand to use for executing the query.</param>
		/// <param name="sqlQuery">The StringBuilder containing the entire SQL query to execute.</param>
		private static void FlushQuery(SqlCommand command, StringBuilder sqlQuery)
		{
			command.CommandText = sqlQuery.ToString();
			command.ExecuteNonQuery();
			// Clearing the parameters lets the same command be reused later without duplicate
			// parameter names.
			command.Parameters.Clear();
		}

		#endregion
	}
}
