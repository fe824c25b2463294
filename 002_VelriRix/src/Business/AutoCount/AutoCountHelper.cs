/*
 * Wraps calls into the AutoCount accounting libraries for the current user session. The debtor and
 * creditor code methods ask AccountCodeHelper, built from the session's database setting, for the
 * next account code under a control account and company name. They raise an error when that code
 * comes back empty. The tax lookup runs a one-value query against the TaxEntity table.
 */
using System;
using AutoCount.Data;
using AutoCount.Authentication;
using AutoCount.GL;

namespace VelriRix.Business.AutoCount
{
    public static class AutoCountHelper
    {
        /// <summary>
        /// Returns true on every call and reads no state.
        /// </summary>
        public static bool SetEventToTrue()
        {
            return true;
        }

        public static string GetNewDebtorCode(UserSession userSession, string controlAccNo, string companyName)
        {
            string strNewCode = null;

            try
            {
                strNewCode = AccountCodeHelper.Create(userSession.DBSetting).GetNextDebtorCode(controlAccNo, companyName);

                // An empty code is turned into an exception that points at the code format, so a
                // caller is never handed an empty debtor code.
                if (strNewCode == "")
                {
                    throw new Exception("The system is unable to generate the next Debtor Code. The issue may be due to the Debtor Code format.");
                }
            }
            catch (InvalidAutoDebtorCodeFormatException ex)
            {
                throw;
            }
            catch (DataAccessException ex)
            {
                throw;
            }

            return strNewCode;
        }
        public static string GetNewCreditorCode(UserSession userSession, string controlAccNo, string companyName)
        {
            string strNewCode = null;

            try
            {
                strNewCode = AccountCodeHelper.Create(userSession.DBSetting).GetNextCreditorCode(controlAccNo, companyName);

                // The creditor path rejects an empty code in the same way, with a
                // creditor-specific message.
                if (strNewCode == "")
                {
                    throw new Exception("The system is unable to generate the next Creditor Code. The issue may be due to the Creditor Code format.");
                }
            }
            catch (InvalidAutoDebtorCodeFormatException ex)
            {
                throw;
            }
            catch (DataAccessException ex)
            {
                throw;
            }

            return strNewCode;
        }

        public static int? GetTaxEntityIdByName(UserSession userSession, string name)
        {
            // A null, empty or whitespace-only name returns null without touching the database.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var query = @"SELECT TaxEntityID FROM TaxEntity WHERE Name = ?";
            // The name is passed as a value for the "?" placeholder rather than joined into the
            // SQL text.
            var result = userSession.DBSetting.ExecuteScalar(query, name);
            // No matching row or a NULL column both give null; any other value is parsed from its
            // string form.
            if (result != null && result != DBNull.Value)
            {
                return int.Parse(result.ToString());
            }
            return null;
        }
    }

}
