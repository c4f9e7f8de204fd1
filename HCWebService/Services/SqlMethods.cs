/*
 * Data-access layer of the web service. Its static methods read configuration values from SQL
 * Server, record each outgoing request and incoming reply of the prescription, report,
 * cancellation, takeover and insurance exchanges through stored procedures, and keep a per-patient
 * cache of insurance checks. Every method opens its own SqlConnection, runs one or a few commands
 * and closes it, so calls share no state here apart from the static HCWebService._dbConnStr that a
 * few of them read. Each call places its work between GlobalFunctions.ImpersonateValidUser and
 * UndoImpersonation, with the undo in a finally block. The configuration getters report problems
 * through a bool result and an error string, while most logging and lookup methods let exceptions
 * reach the caller. The insurance cache works as a cycle: LogPatientPolicyStatusRequest marks a
 * patient pending, SaveInsuranceStatus marks the patient complete, and IsVerificationDateToday
 * trusts only a complete entry verified today.
 */
using log4net;
using HCAgentCom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using com.calvalin.healthcare;

namespace HCWebService
{
    /// <summary>
    /// Holds no fields; every member is a static method. Concurrent requests therefore share
    /// nothing in this class except the database itself and whatever GlobalFunctions keeps for
    /// impersonation.
    /// </summary>
    public static class SqlMethods
    {
        #region Get Parameters
        /// <summary>
        /// Loads in one connection the five settings a request needs, in a fixed order: the card
        /// reader and AID from this host's ComputersOnLan row, EntityHzzoCode from Parameters, the
        /// CEZIH URL from Parameter, HzzoUserCode from Users for the given mbo, and finally the
        /// G1LogXMLMessage flag. The first missing, NULL or blank required value ends the method
        /// with false and a message in error. Outputs read before that point keep their values, and
        /// later ones stay empty. Only logXml is optional and never causes a failure.
        /// </summary>
        public static bool InitSqlParameters(string mbo, string dbConnStr,
               out string smartCardReader, out string aid, out string cezihUrl, out string hzzoPharmacyCode, out string hzzoUserCode, out bool logXml, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                // A failed impersonation is only logged. The method still goes on to open the
                // connection and run every query below.
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // C# requires every out parameter to be set before any return, so all outputs start
            // empty or false. A caller that gets false sees empty strings for each value the
            // method had not reached yet.
            smartCardReader = string.Empty;
            aid = string.Empty;
            hzzoPharmacyCode = string.Empty;
            cezihUrl = string.Empty;
            hzzoUserCode = string.Empty;
            error = string.Empty;
            logXml = false;

            try
            {
                // The connection string comes from the caller. An unreachable server or rejected
                // login makes Open throw, and the catch block below turns that into false with the
                // exception text in error.
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    // The stored procedure is looked up by this machine's name from
                    // Dns.GetHostName. Each server that runs the service therefore needs its own
                    // ComputersOnLan row, and a host with none gets the WebServiceServer message.
                    using (SqlCommand dbCommand = new SqlCommand("db_ComputersOnLan_GetParameters", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;
                        dbCommand.Parameters.Clear();
                        // Clear has nothing to remove on a freshly created command; the single
                        // parameter is then bound as NVarChar.
                        dbCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar).Value = Dns.GetHostName();

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            // Only the first row is used; any further rows returned by the
                            // procedure are ignored.
                            if (!dr.Read())
                            {
                                error = "Greška:Nije upisan WebServiceServer u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // GetOrdinal throws if the column is missing from the result set. That
                            // exception ends in the catch block as the full exception text, not as
                            // one of the specific messages.
                            int idx = dr.GetOrdinal("G1SmartCardReader");
                            // NULL and whitespace-only values fail alike. The NULL test has to
                            // come first because GetString throws on NULL. Trim then reduces a
                            // value such as "   " to empty for the second test, while " R1 " is
                            // stored as "R1".
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije odabran čitač kartica.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            smartCardReader = dr.GetString(idx).Trim();
                            if (smartCardReader == string.Empty)
                            {
                                error = "Greška:Nije odabran čitač kartica.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // idx is reused for the second column of the same row. The AID check
                            // follows the same NULL-then-blank pattern as the reader and has its
                            // own message.
                            idx = dr.GetOrdinal("AID");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            aid = dr.GetString(idx).Trim();
                            if (aid == string.Empty)
                            {
                                error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }

                    // Parameters is read without a WHERE clause, so the value comes from whichever
                    // row the server returns first.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT EntityHzzoCode FROM Parameters", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar).Value = Dns.GetHostName();

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            // An empty Parameters table has its own message, separate from the
                            // NULL or blank case below, so the log shows which of the two to fix.
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji EntityHzzoCode u tablici Parameters.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // The same ordinal-then-NULL-then-trim sequence as the ComputersOnLan
                            // step; the trimmed text is what callers receive as hzzoPharmacyCode.
                            int idx = dr.GetOrdinal("EntityHzzoCode");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EntityHzzoCode.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            hzzoPharmacyCode = dr.GetString(idx).Trim();
                            if (hzzoPharmacyCode == string.Empty)
                            {
                                error = "Greška:Nije upisan EntityHzzoCode.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }

                    // Parameter is read as a name/value table. The name is a literal in the SQL
                    // text, and if several rows share it the first one returned wins.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionCezihURL'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji EPrescriptionCezihURL u tablici Parameter.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // The column is named Value for every Parameter entry, so only the
                            // query text decides which setting is being read.
                            int idx = dr.GetOrdinal("Value");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EPrescriptionCezihURL.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            cezihUrl = dr.GetString(idx).Trim();
                            if (cezihUrl == string.Empty)
                            {
                                error = "Greška:Nije upisan EPrescriptionCezihURL.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }

                    // This is the only step that depends on the mbo argument; all earlier ones
                    // depend on the host or on shared tables.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT HzzoUserCode FROM Users where MBO = @Mbo", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        // A null mbo is sent as an empty string so the parameter always carries a
                        // value. It then matches only rows whose MBO is empty, and the messages
                        // below print nothing after the colon, since a null concatenates as empty.
                        dbCommand.Parameters.Add("@Mbo", SqlDbType.NVarChar).Value = mbo ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji HzzoUserCode za MBO: " + mbo;
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // If several users share the same MBO, the first row returned supplies
                            // HzzoUserCode.
                            int idx = dr.GetOrdinal("HzzoUserCode");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
                                HCWebService.log.Info(error);
                                return false;
                            }
                            hzzoUserCode = dr.GetString(idx).Trim();
                            if (hzzoUserCode == string.Empty)
                            {
                                error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }

                    // This last step never fails the method. A missing row, a NULL, or any value
                    // other than exactly "1" (for example "1 " or "true", since it is not trimmed)
                    // leaves logXml false.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'G1LogXMLMessage'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            logXml = false;
                            if (dr.Read())
                            {
                                int idx = dr.GetOrdinal("Value");
                                if (!dr.IsDBNull(idx))
                                {
                                    string status = dr.GetString(idx);
                                    if (status == "1")
                                        logXml = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // log4net's Fatal(message, exception) receives the inner exception, which may be
                // null. The full outer exception, stack trace included, goes to the caller through
                // error via ToString.
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns inside the using blocks. By then
                // the reader, command and connection have already been disposed, innermost first.
                GlobalFunctions.UndoImpersonation();
            }
            // True means all four required strings are non-empty after trimming. logXml may still
            // be false.
            return true;
        }

        /// <summary>
        /// Function that gets SmartCardReader
        /// </summary>
        public static bool GetSmartCardReader(string dbConnStr, out string smartCardReader, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Same check as the first query of InitSqlParameters, but on its own connection and as
            // a plain SELECT on ComputersOnLan filtered by ComputerName instead of through the
            // stored procedure. The error texts are the same as there, so the log does not show
            // which of the two methods produced them.
            error = string.Empty;
            smartCardReader = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    // ComputerName is compared with the host name from Dns.GetHostName. Whether
                    // case matters depends on the column's collation.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT G1SmartCardReader FROM ComputersOnLan WHERE ComputerName = @ComputerName", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar).Value = Dns.GetHostName();

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                error = "Greška:Nije upisan WebServiceServer u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // As in InitSqlParameters, the NULL test must run before GetString,
                            // which throws on NULL.
                            int idx = dr.GetOrdinal("G1SmartCardReader");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije odabran čitač kartica.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            // The trimmed value is returned. Only a value of nothing but
                            // whitespace reaches the blank test below and fails.
                            smartCardReader = dr.GetString(idx).Trim();
                            if (smartCardReader == string.Empty)
                            {
                                error = "Greška:Nije odabran čitač kartica.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Function that gets AID
        /// </summary>
        public static bool GetAid(string dbConnStr, out string aid, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Reads only the AID column of this host's ComputersOnLan row, with the same NULL and
            // blank checks and messages as the AID step of InitSqlParameters. A missing row
            // reports the WebServiceServer message, not the AID one.
            error = string.Empty;
            aid = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT AID FROM ComputersOnLan WHERE ComputerName = @ComputerName", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar).Value = Dns.GetHostName();

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                error = "Greška:Nije upisan WebServiceServer u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // A NULL AID and an AID of only spaces end in the same message,
                            // because the trimmed value is compared with string.Empty.
                            int idx = dr.GetOrdinal("AID");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            aid = dr.GetString(idx).Trim();
                            if (aid == string.Empty)
                            {
                                error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Function that gets HzzoPharmacyCode
        /// </summary>
        public static bool GetHzzoPharmacyCode(string dbConnStr, out string hzzoPharmacyCode, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Standalone form of the second step of InitSqlParameters: the first row of
            // Parameters, column EntityHzzoCode, trimmed and required to be non-empty.
            error = string.Empty;
            hzzoPharmacyCode = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT EntityHzzoCode FROM Parameters", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            // An empty Parameters table is reported separately from a NULL or
                            // blank EntityHzzoCode.
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji EntityHzzoCode u tablici Parameters.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            int idx = dr.GetOrdinal("EntityHzzoCode");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EntityHzzoCode.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            hzzoPharmacyCode = dr.GetString(idx).Trim();
                            if (hzzoPharmacyCode == string.Empty)
                            {
                                error = "Greška:Nije upisan EntityHzzoCode.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Function that gets HzzoUserCode
        /// </summary>
        public static bool GetHzzoUserCode(string dbConnStr, string mbo, out string hzzoUserCode, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Looks up the user's code by mbo in Users. Unlike InitSqlParameters it needs no
            // ComputersOnLan or Parameter rows, so it can succeed where the combined call fails on
            // an earlier setting.
            error = string.Empty;
            hzzoUserCode = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT HzzoUserCode FROM Users where MBO = @Mbo", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        // A null mbo is sent as an empty string. The messages below still
                        // concatenate the original mbo, which prints as nothing when it is null.
                        dbCommand.Parameters.Add("@Mbo", SqlDbType.NVarChar).Value = mbo ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            // If several users share the MBO, the first row returned is used.
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji HzzoUserCode za MBO: " + mbo;
                                HCWebService.log.Info(error);
                                return false;
                            }

                            int idx = dr.GetOrdinal("HzzoUserCode");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
                                HCWebService.log.Info(error);
                                return false;
                            }
                            hzzoUserCode = dr.GetString(idx).Trim();
                            if (hzzoUserCode == string.Empty)
                            {
                                error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Function that gets UserName
        /// </summary>
        public static bool GetUserName(string dbConnStr, string mbo, out string userName)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            // Unlike the other getters, this lookup has no error output. Each failure is written
            // to the log at Info level and reported only as false. Exceptions are logged at Fatal
            // and also become false, so a caller sees the same result for a missing user and for a
            // database fault.
            userName = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT UserName FROM Users where MBO = @Mbo", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@Mbo", SqlDbType.NVarChar).Value = mbo ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                HCWebService.log.Info("Greška:Ne postoji UserName za MBO: " + mbo);
                                return false;
                            }

                            // Same NULL-then-blank sequence as the other getters; a name made only
                            // of spaces counts as missing, and otherwise userName is the trimmed
                            // value.
                            int idx = dr.GetOrdinal("UserName");
                            if (dr.IsDBNull(idx))
                            {
                                HCWebService.log.Info("Greška:Nije upisan UserName za MBO: " + mbo);
                                return false;
                            }
                            userName = dr.GetString(idx).Trim();
                            if (userName == string.Empty)
                            {
                                HCWebService.log.Info("Greška:Nije upisan UserName za MBO: " + mbo);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Function that gets CezihUrl
        /// </summary>
        public static bool GetCezihURL(string dbConnStr, out string cezihUrl, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Standalone form of the CEZIH URL step of InitSqlParameters, with the same messages.
            // The value is trimmed but its URL syntax is not checked.
            error = string.Empty;
            cezihUrl = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionCezihURL'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji EPrescriptionCezihURL u tablici Parameter.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            // A row that exists but holds NULL and a row holding only spaces both
                            // give the "Nije upisan" message; only a missing row gives the "Ne
                            // postoji" one.
                            int idx = dr.GetOrdinal("Value");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EPrescriptionCezihURL.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            cezihUrl = dr.GetString(idx).Trim();
                            if (cezihUrl == string.Empty)
                            {
                                error = "Greška:Nije upisan EPrescriptionCezihURL.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Function that gets HzzoWebService Url
        /// </summary>
        public static bool GetHzzoWebServiceURL(string dbConnStr, out string hzzoWebServiceUrl, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Reads the EPrescriptionInsuranceHZZOURL row of Parameter. The error messages call it
            // EHzzoWebServiceURL, so that is the text to search for in the logs.
            error = string.Empty;
            hzzoWebServiceUrl = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionInsuranceHZZOURL'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji EHzzoWebServiceURL u tablici Parameter.";
                                HCWebService.log.Info(error);
                                return false;
                            }

                            int idx = dr.GetOrdinal("Value");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EHzzoWebServiceURL.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                            // Trimmed; a value made only of spaces is treated as missing.
                            hzzoWebServiceUrl = dr.GetString(idx).Trim();
                            if (hzzoWebServiceUrl == string.Empty)
                            {
                                error = "Greška:Nije upisan EHzzoWebServiceURL.";
                                HCWebService.log.Info(error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Reports whether the EPrescriptionInsuranceHZZO switch in Parameter is on. The result is
        /// true only for a value of exactly "1". A missing row, NULL, any other text and a database
        /// error all return false. A caller can tell the error case apart through error, which is
        /// non-empty after this point only when an exception was caught.
        /// </summary>
        public static bool GetPatientPolicyStatusFromHzzoWebService(string dbConnStr, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            error = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionInsuranceHZZO'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                int idx = dr.GetOrdinal("Value");
                                if (!dr.IsDBNull(idx))
                                {
                                    string status = dr.GetString(idx);
                                    // Returning from inside the reader's using block still
                                    // disposes the reader, command and connection, and the finally
                                    // block still runs.
                                    if (status == "1")
                                        return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            // Reached when the row is missing, NULL, or holds anything other than "1".
            return false;
        }

        /// <summary>
        /// Same flag as the last step of InitSqlParameters, read on its own. It is true only for an
        /// exact "1" in the G1LogXMLMessage row and false for anything else or on error, and error
        /// is set only in the exception case.
        /// </summary>
        public static bool GetLogXMLMessage(string dbConnStr, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            error = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'G1LogXMLMessage'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                int idx = dr.GetOrdinal("Value");
                                if (!dr.IsDBNull(idx))
                                {
                                    string status = dr.GetString(idx);
                                    if (status == "1")
                                        return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return false;
        }

        /// <summary>
        /// Reads the G1TimeLog switch with the same exact-"1" rule. There is no error output, so an
        /// exception is logged at Fatal and returned as false, the same result as a switch that is
        /// off.
        /// </summary>
        public static bool GetG1TimeLog(string dbConnStr)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'G1TimeLog'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                int idx = dr.GetOrdinal("Value");
                                if (!dr.IsDBNull(idx))
                                {
                                    string status = dr.GetString(idx);
                                    if (status == "1")
                                        return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return false;
        }

        /// <summary>
        /// Writes one timing record through g1_TimeLog, but only while the G1TimeLog switch is on.
        /// It reads HCWebService._dbConnStr, so that static field must be set before the first
        /// call. False means either that the switch is off or that the write failed; only the Fatal
        /// log entry separates the two.
        /// </summary>
        public static bool LogTime(string method, DateTime entryTime, DateTime exitTime,
                            DateTime cezihStartTime, DateTime cezihEndTime)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // The switch is read through GetG1TimeLog, which opens a separate connection. A
                // false result returns here before any write, and the finally block still runs.
                if (!GetG1TimeLog(HCWebService._dbConnStr)) return false;

                // MS SQL
                using (SqlConnection dbConn = new SqlConnection(HCWebService._dbConnStr))
                {
                    dbConn.Open();

                    // The procedure receives the method name and four timestamps, presumably the
                    // entry and exit of the service method and the start and end of the remote
                    // call, bound as DateTime.
                    using (SqlCommand dbCommand = new SqlCommand("g1_TimeLog", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@method", SqlDbType.NVarChar).Value = method;
                        // SqlDbType.DateTime accepts only values from the year 1753 on. An unset
                        // DateTime (DateTime.MinValue) makes ADO.NET throw an overflow exception
                        // when the command runs, and the catch turns that into false.
                        dbCommand.Parameters.Add("@entryTime", SqlDbType.DateTime).Value = entryTime;
                        dbCommand.Parameters.Add("@exitTime", SqlDbType.DateTime).Value = exitTime;
                        dbCommand.Parameters.Add("@cezihStartTime", SqlDbType.DateTime).Value = cezihStartTime;
                        dbCommand.Parameters.Add("@cezihEndTime", SqlDbType.DateTime).Value = cezihEndTime;

                        // The procedure's row count is not read; success means only that no
                        // exception was raised.
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.Message, e.InnerException);
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Returns the SendResultStatus byte of a G1Prescription row and passes its ResultId
        /// through the out parameter. When no row matches, 255 is returned, resultId stays
        /// Guid.Empty and a Fatal entry is logged. There is no catch block, so database exceptions
        /// reach the caller after impersonation is undone.
        /// </summary>
        public static int GetResultStatus(string g1PrescriptionId, out Guid resultId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            resultId = Guid.Empty;
            int resultStatus = 255;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(HCWebService._dbConnStr))
                {
                    dbConn.Open();

                    // resultId still holds Guid.Empty when this text is built, so its string form
                    // goes into ISNULL. A NULL ResultId column therefore comes back as Guid.Empty
                    // instead of making GetGuid throw.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT SendResultStatus, ISNULL(ResultId, '" + resultId + "') AS ResultId FROM G1Prescription WHERE G1PrescriptionId = @G1PrescriptionId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        // The identifier is bound as NVarChar, so the comparison is against its
                        // text form. A null argument is sent as an empty string.
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.NVarChar).Value = g1PrescriptionId ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // GetByte requires a tinyint column. Any other column type throws
                                // InvalidCastException, which this method passes on to the caller.
                                resultStatus = dr.GetByte(dr.GetOrdinal("SendResultStatus"));
                                resultId = dr.GetGuid(dr.GetOrdinal("ResultId"));
                            }
                            else
                            {
                                HCWebService.log.Fatal("Nije dohvaćen SendResultStatus za G1PrescriptionId: " + g1PrescriptionId);
                            }
                        }
                    }
                }
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return resultStatus;
        }

        /// <summary>
        /// Report-side counterpart of GetResultStatus. It reads SendReportStatus and ReportId from
        /// the same G1Prescription row, returns 255 and Guid.Empty when no row matches, and passes
        /// exceptions on to the caller.
        /// </summary>
        public static int GetReportStatus(string g1PrescriptionId, out Guid reportId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            reportId = Guid.Empty;
            int reportStatus = 255;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(HCWebService._dbConnStr))
                {
                    dbConn.Open();

                    // As in GetResultStatus, the Guid.Empty text inside ISNULL turns a NULL
                    // ReportId into Guid.Empty for GetGuid.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT SendReportStatus, ISNULL(ReportId, '" + reportId + "') AS ReportId FROM G1Prescription WHERE G1PrescriptionId = @G1PrescriptionId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.NVarChar).Value = g1PrescriptionId ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                reportStatus = dr.GetByte(dr.GetOrdinal("SendReportStatus"));
                                reportId = dr.GetGuid(dr.GetOrdinal("ReportId"));
                            }
                            else
                            {
                                HCWebService.log.Fatal("Nije dohvaćen SendReportStatus za G1PrescriptionId: " + g1PrescriptionId);
                            }
                        }
                    }
                }
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return reportStatus;
        }

        /// <summary>
        /// Builds one key by appending the ResultId, in the default 36-character hyphenated Guid
        /// format, to the Aid text of the matching G1PrescResult row. For an Aid of "A1" the result
        /// is "A1" followed directly by the 36 characters, with no separator. An empty string means
        /// no row matched.
        /// </summary>
        public static string GetAidResultId(Guid resultId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            string aidResultId = string.Empty;
            try
            {
                using (SqlConnection dbConn = new SqlConnection(HCWebService._dbConnStr))
                {
                    dbConn.Open();

                    // The Guid is placed in the SQL text in its default format, which SQL Server
                    // compares as a uniqueidentifier literal.
                    using (SqlCommand dbCommand = new SqlCommand("SELECT Aid, ResultId FROM G1PrescResult WHERE ResultId = '" + resultId.ToString() + "'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // GetString throws on a NULL Aid. The exception reaches the
                                // caller, since there is no catch here.
                                string aid = dr.GetString(dr.GetOrdinal("Aid"));
                                aidResultId = aid + dr.GetGuid(dr.GetOrdinal("ResultId")).ToString();
                            }
                        }
                    }
                }
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return aidResultId;
        }

        // Get pharmacy address.
        public static bool GetPharmacyAddress(string dbConnStr, out string entityName, out string entityTown, out string entityStreet, out string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
                error = "Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.";
            }

            // Reads the name, town and street from the first Parameters row and checks them in
            // that order. The first NULL or blank one ends the method with false and a message
            // naming it. Unlike the other getters, failures and exceptions are returned only in
            // error and are not logged.
            error = string.Empty;
            entityName = string.Empty;
            entityTown = string.Empty;
            entityStreet = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT EntityName, EntityTown, EntityStreet FROM Parameters", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            // An empty Parameters table fails with one message that names all
                            // three columns.
                            if (!dr.Read())
                            {
                                error = "Greška:Ne postoji EntityName, EntityTown ili EntityStreet u tablici Parameters.";
                                return false;
                            }

                            // Each value is trimmed before the blank test, so callers receive
                            // trimmed text; " X " comes back as "X".
                            int idx = dr.GetOrdinal("EntityName");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EntityName.";
                                return false;
                            }
                            entityName = dr.GetString(idx).Trim();
                            if (entityName == string.Empty)
                            {
                                error = "Greška:Nije upisan EntityName.";
                                return false;
                            }

                            idx = dr.GetOrdinal("EntityTown");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EntityTown.";
                                return false;
                            }
                            entityTown = dr.GetString(idx).Trim();
                            if (entityTown == string.Empty)
                            {
                                error = "Greška:Nije upisan EntityTown.";
                                return false;
                            }

                            idx = dr.GetOrdinal("EntityStreet");
                            if (dr.IsDBNull(idx))
                            {
                                error = "Greška:Nije upisan EntityStreet.";
                                return false;
                            }
                            entityStreet = dr.GetString(idx).Trim();
                            if (entityStreet == string.Empty)
                            {
                                error = "Greška:Nije upisan EntityStreet.";
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception text is kept; nothing is logged on this path.
                error = "Greška:" + e.ToString();
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        #endregion

        #region Get PRESCRIPTION by MessageID

        /// <summary>
        /// Records an outgoing result request through g1_LogPrescResultRequest, keyed by resultId
        /// and the prescription's Guid, together with the comment, answer, AID and MBO. It returns
        /// true or throws; there is no false path. A null string argument becomes a .NET null
        /// Value, which ADO.NET does not send, so the procedure then applies its own parameter
        /// default or fails for a missing parameter.
        /// </summary>
        public static bool LogPrescResultRequest(string dbConnStr, Guid resultId, Guid g1PrescriptionGuid,
                                            string comment, string answer, string aid, string mbo)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescResultRequest", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@ResultId", SqlDbType.UniqueIdentifier).Value = resultId;
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
                        dbCommand.Parameters.Add("@Comment", SqlDbType.NVarChar).Value = comment;
                        dbCommand.Parameters.Add("@Answer", SqlDbType.NVarChar).Value = answer;
                        dbCommand.Parameters.Add("@Aid", SqlDbType.NVarChar).Value = aid;
                        dbCommand.Parameters.Add("@Mbo", SqlDbType.NVarChar).Value = mbo;

                        // Errors raised by the procedure surface as SqlException and are rethrown
                        // below after impersonation is undone.
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Looks up, by the message ID of a result exchange, the prescription's Guid, type, note
        /// and four amounts through g1_GetPrescriptionByResultMessageId. If no row comes back, the
        /// method still returns true with every output at its default: an empty Guid, empty strings
        /// and zeros. A miss is therefore visible only in the outputs, for example g1PrescriptionId
        /// left empty.
        /// </summary>
        public static bool GetPrescriptionByResultMessageId(string dbConnStr, string messageId,
                                                        out Guid g1PrescriptionId, out string prescType,
                                                        out string comment, out double hzzoPrice, out double addPayment,
                                                        out double hzzoPointAmount, out double hzzoDebit)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            // new Guid() equals Guid.Empty. That value is left in place when no row is found or
            // when G1PrescriptionId is NULL.
            g1PrescriptionId = new Guid();
            prescType = string.Empty;
            comment = string.Empty;
            hzzoPrice = 0;
            addPayment = 0;
            hzzoPointAmount = 0;
            hzzoDebit = 0;
            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_GetPrescriptionByResultMessageId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        // A null messageId is set as a .NET null Value and is therefore not sent,
                        // so the procedure's own default or its missing-parameter error applies.
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                int idx = 0;

                                idx = dr.GetOrdinal("G1PrescriptionId");
                                if (!dr.IsDBNull(idx))
                                    g1PrescriptionId = dr.GetGuid(idx);

                                idx = dr.GetOrdinal("PrescType");
                                // PrescType is read without a NULL test, so a NULL there throws
                                // and stops the lookup. The other optional columns keep their
                                // defaults when they are NULL.
                                prescType = dr.GetString(idx);

                                idx = dr.GetOrdinal("Note");
                                if (!dr.IsDBNull(idx))
                                    comment = dr.GetString(idx);

                                // GetDouble needs a float column for HzzoPrice, HzzoPointAmount
                                // and HzzoDebit. AddPayment is instead read through GetSqlMoney
                                // and converted, so it has to be a money or smallmoney column.
                                idx = dr.GetOrdinal("HzzoPrice");
                                if (!dr.IsDBNull(idx))
                                    hzzoPrice = dr.GetDouble(idx);

                                idx = dr.GetOrdinal("AddPayment");
                                if (!dr.IsDBNull(idx))
                                    addPayment = dr.GetSqlMoney(idx).ToDouble();

                                idx = dr.GetOrdinal("HzzoPointAmount");
                                if (!dr.IsDBNull(idx))
                                    hzzoPointAmount = dr.GetDouble(idx);

                                idx = dr.GetOrdinal("HzzoDebit");
                                if (!dr.IsDBNull(idx))
                                    hzzoDebit = dr.GetDouble(idx);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Stores the reply to a result message through g1_LogPrescResultResponse, keyed by the
        /// reply's RequestId. It records the acknowledgement, message type and reason codes as
        /// their ToString text, plus resultStatus. ResponseId and Text are replaced by empty
        /// strings when null, while RequestId is passed as it is.
        /// </summary>
        public static bool LogPrescResultResponse(string dbConnStr, IEndSendRequest result, int resultStatus)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                string responseId = string.Empty;
                string text = string.Empty;

                // result itself must not be null; the first property access would throw inside the
                // try, and the exception would be rethrown.
                if (result.ResponseId != null)
                    responseId = result.ResponseId;

                if (result.Text != null)
                    text = result.Text.ToString();

                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescResultResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = result.RequestId;
                        // The codes are stored as text from ToString(); for enum types that is the
                        // member name, not the number.
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = result.AckCode.ToString();
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
                        dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = responseId;
                        dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = text;
                        dbCommand.Parameters.Add("@ResultStatus", SqlDbType.Int).Value = resultStatus;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        #endregion

        #region Send CANCEL

        /// <summary>
        /// Records an outgoing report request keyed by reportId and the prescription Guid, with its
        /// comment and MBO. Like the other logging methods, it returns true or throws.
        /// </summary>
        public static bool LogPrescReportRequest(string dbConnStr, Guid reportId, Guid g1PrescriptionGuid, string comment, string mbo)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // MS SQL
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescReportRequest", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@ReportId", SqlDbType.UniqueIdentifier).Value = reportId;
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
                        dbCommand.Parameters.Add("@Comment", SqlDbType.NVarChar).Value = comment;
                        dbCommand.Parameters.Add("@Mbo", SqlDbType.NVarChar).Value = mbo;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Attaches a message ID to the report identified by reportId. It is separate from
        /// LogPrescReportRequest, which takes no message ID.
        /// </summary>
        public static bool LogPrescReportMessageId(string dbConnStr, Guid reportId, string messageId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescReportMessageId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@ReportId", SqlDbType.UniqueIdentifier).Value = reportId;
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Stores the reply to a report message with the same fields as LogPrescResultResponse,
        /// plus the xmlError text and the reportStatus value, which is bound as Int.
        /// </summary>
        public static bool LogPrescReportResponse(string dbConnStr, IPrescriptionHRV_HIReportResult result, string xmlError, int reportStatus)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // Null ResponseId and Text become empty strings so the two parameters always carry
                // a value.
                string responseId = "";
                string text = "";

                if (result.ResponseId != null)
                    responseId = result.ResponseId;

                if (result.Text != null)
                    text = result.Text.ToString();

                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescReportResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = result.RequestId;
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = result.AckCode.ToString();
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
                        dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = responseId;
                        dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = text;
                        // xmlError is passed unchanged; a null here becomes an unsent parameter
                        // rather than SQL NULL.
                        dbCommand.Parameters.Add("@XmlError", SqlDbType.NVarChar).Value = xmlError;
                        dbCommand.Parameters.Add("@ReportStatus", SqlDbType.Int).Value = reportStatus;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Records a cancellation request keyed by cancelId for a prescription Guid. docType is
        /// stored unchanged; in GetPrescRRByG1PrescriptionId the same number selects the result
        /// side with 0 and the report side with 1.
        /// </summary>
        public static bool LogPrescCancelRequest(string dbConnStr, Guid cancelId, Guid g1PrescriptionGuid, int docType)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescCancelRequest", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@CancelId", SqlDbType.UniqueIdentifier).Value = cancelId;
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
                        dbCommand.Parameters.Add("@DocType", SqlDbType.Int).Value = docType;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Attaches a message ID to the cancellation identified by cancelId, in a call separate
        /// from LogPrescCancelRequest.
        /// </summary>
        public static bool LogPrescCancelMessageId(string dbConnStr, Guid cancelId, string messageId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescCancelMessageId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@CancelId", SqlDbType.UniqueIdentifier).Value = cancelId;
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Stores the reply to a cancellation with the same code fields as the other reply loggers
        /// and the xmlError text. Unlike the result and report versions, it takes no status
        /// argument.
        /// </summary>
        public static bool LogPrescCancelResponse(string dbConnStr, IStornoMessageResult result, string xmlError)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                string responseId = string.Empty;
                string text = string.Empty;

                if (result.ResponseId != null)
                    responseId = result.ResponseId;

                if (result.Text != null)
                    text = result.Text.ToString();

                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescCancelResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = result.RequestId;
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = result.AckCode.ToString();
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
                        dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = responseId;
                        dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = text;
                        dbCommand.Parameters.Add("@XmlError", SqlDbType.NVarChar).Value = xmlError;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Returns the MessageId stored for a prescription's result (docType 0) or report (docType
        /// 1). Any other docType throws before a connection is opened, and a missing row throws
        /// with its own message.
        /// </summary>
        public static bool GetPrescRRByG1PrescriptionId(string dbConnStr, Guid g1PrescriptionGuid, int docType, out string messageId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            messageId = string.Empty;

            try
            {
                string cmdText;
                // For example, docType 1 selects g1_GetPrescReportByG1PrescriptionId, while
                // docType 2 throws with the value in the message. The finally block still undoes
                // impersonation in that case.
                if (docType == 0)
                    cmdText = "g1_GetPrescResultByG1PrescriptionId";
                else if (docType == 1)
                    cmdText = "g1_GetPrescReportByG1PrescriptionId";
                else
                    throw new Exception("Greška:Neispravan parametar 'DocType' = " + docType.ToString());

                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand(cmdText, dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                                throw new Exception("Greška:Ne postoje podaci za storno.");

                            // GetString throws on a NULL MessageId, so a row without one also ends
                            // in an exception.
                            messageId = dr.GetString(dr.GetOrdinal("MessageId"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Uses the same procedure as GetPrescRRByG1PrescriptionId with docType 0 but reads its Mbo
        /// column. When no row exists, it throws with the prescription Guid in the message.
        /// </summary>
        public static bool GetPrescResultByG1PrescriptionId(string dbConnStr, Guid g1PrescriptionId, out string mbo)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            mbo = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_GetPrescResultByG1PrescriptionId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                                throw new Exception("Greška:Ne postoje podaci o vlasniku resulta. G1PrescriptionId:" + g1PrescriptionId.ToString());

                            mbo = dr.GetString(dr.GetOrdinal("Mbo"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Report-side twin of GetPrescResultByG1PrescriptionId. It reads Mbo from
        /// g1_GetPrescReportByG1PrescriptionId and throws with the Guid in the message when no row
        /// exists.
        /// </summary>
        public static bool GetPrescReportByG1PrescriptionId(string dbConnStr, Guid g1PrescriptionId, out string mbo)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            mbo = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_GetPrescReportByG1PrescriptionId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                                throw new Exception("Greška:Ne postoje podaci o vlasniku reporta. G1PrescriptionId:" + g1PrescriptionId.ToString());

                            mbo = dr.GetString(dr.GetOrdinal("Mbo"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        #endregion

        #region Health Insurance

        /// <summary>
        /// Records an insurance-status request and then, on the same connection, flags the
        /// patient's cached entry in G1PatientInsuranceDetails as pending by setting ResponseStatus
        /// to 0. While that flag is 0, IsVerificationDateToday returns false for the patient, until
        /// SaveInsuranceStatus sets it back to 1.
        /// </summary>
        public static bool LogPatientPolicyStatusRequest(string dbConnStr, Guid policyStatusId, string messageId, string patientCode)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientPolicyStatusRequest", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        // The request row is written first, so the cache is flagged only after the
                        // procedure has succeeded; an exception there skips the UPDATE.
                        dbCommand.Parameters.Add("@PolicyStatusId", SqlDbType.UniqueIdentifier).Value = policyStatusId;
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId;
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode;
                        dbCommand.ExecuteNonQuery();
                    }

                    // FLAG CACHE POLICY STATUS RESPONSE
                    using (SqlCommand dbCommand = new SqlCommand("UPDATE G1PatientInsuranceDetails SET ResponseStatus = 0 WHERE PatientCode = @PatientCode", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        // A patient with no cache row is not an error: the UPDATE affects zero
                        // rows, and the count is not checked.
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Decides whether the cached insurance check for a patient can be reused. The result is
        /// true only when a row exists, its VerificationDate falls on today's local calendar day
        /// and ResponseStatus is 1. Dates are compared as yyyyMMdd strings, so the time of day is
        /// ignored. A check made at 23:50 is still valid at 23:59 but not ten minutes after
        /// midnight.
        /// </summary>
        public static bool IsVerificationDateToday(string dbConnStr, string patientCode)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT * FROM G1PatientInsuranceDetails WHERE PatientCode = @PatientCode", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // GetDateTime throws on a NULL VerificationDate, and GetByte needs
                                // a tinyint ResponseStatus. Either exception is passed on to the
                                // caller.
                                DateTime verificationDate = dr.GetDateTime(dr.GetOrdinal("VerificationDate"));
                                string currentDate = DateTime.Now.ToString("yyyyMMdd");
                                string cachedDate = verificationDate.ToString("yyyyMMdd");

                                int zavrsen_upit = dr.GetByte(dr.GetOrdinal("ResponseStatus"));

                                // Both conditions are needed. A row flagged pending by
                                // LogPatientPolicyStatusRequest (status 0) fails even if it was
                                // verified today, and a completed row from an earlier day fails
                                // too.
                                if (currentDate == cachedDate && zavrsen_upit == 1)
                                    return true;

                                dr.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return false;
        }

        /// <summary>
        /// Given the message ID of an insurance request, returns the PolicyStatusId and PatientCode
        /// of one G1PatientPolicyStatus row with that ID, and the number of rows sharing the ID. No
        /// match throws.
        /// </summary>
        public static bool GetPolicyStatusIdAndPatientCode(string dbConnStr, string messageId,
                                                out Guid policyStatusId, out int count, out string patientCode)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            policyStatusId = System.Guid.Empty;
            patientCode = string.Empty;
            count = 0;
            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    string sql = string.Empty;
                    // The query takes the row with the smallest RemainingResponses and, through a
                    // subquery, counts all rows for the message. For example, three rows with
                    // RemainingResponses 2, 1 and 0 give the row with 0 and a Count of 3. Among
                    // equal values, the server picks any of them.
                    sql += "SELECT TOP 1 PatientCode, PolicyStatusId, \n";
                    sql += "(SELECT COUNT(*) FROM G1PatientPolicyStatus \n";
                    sql += "WHERE MessageId = @MessageId) AS [Count] \n";
                    sql += "FROM G1PatientPolicyStatus \n";
                    sql += "WHERE MessageId = @MessageId \n";
                    sql += "ORDER BY RemainingResponses \n";

                    using (SqlCommand dbCommand = new SqlCommand(sql, dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        // The same parameter appears twice in the SQL text and is bound once. A
                        // null messageId is sent as an empty string.
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId ?? string.Empty;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            // patientCode is still empty at this point, so the message shows only
                            // the message ID followed by "; ".
                            if (!dr.Read())
                                throw new Exception("No record found: " + messageId + "; " + patientCode);

                            policyStatusId = dr.GetGuid(dr.GetOrdinal("PolicyStatusId"));
                            // COUNT(*) yields an int, which is what GetInt32 expects.
                            count = dr.GetInt32(dr.GetOrdinal("Count"));
                            patientCode = dr.GetString(dr.GetOrdinal("PatientCode"));
                            dr.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Stores one reply to an insurance request against policyStatusId. The counts go in as
        /// text in NVarChar parameters, so remainingResponses 2 becomes "2", and ResultPayload is
        /// always empty. ResponseIdWrap and Text fall back to empty strings when the reply leaves
        /// them null.
        /// </summary>
        public static bool LogPatientPolicyStatusResponse(string dbConnStr, Guid policyStatusId, IHealthInsuranceResult result,
                                                        int remainingResponses, int totalResponses)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientPolicyStatusResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@PolicyStatusId", SqlDbType.UniqueIdentifier).Value = policyStatusId;
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = result.RequestId;
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = result.AckCode.ToString();
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
                        // The query response code is stored as ToString text, like the
                        // acknowledgement, type and reason codes above it.
                        dbCommand.Parameters.Add("@QueryResponseCode", SqlDbType.NVarChar).Value = result.QueryResponseCode.ToString();
                        dbCommand.Parameters.Add("@RemainingResponses", SqlDbType.NVarChar).Value = remainingResponses.ToString();
                        dbCommand.Parameters.Add("@TotalResponses", SqlDbType.NVarChar).Value = totalResponses.ToString();
                        dbCommand.Parameters.Add("@ResultPayload", SqlDbType.NVarChar).Value = string.Empty;

                        if (result.ResponseId != null)
                            dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = result.ResponseId;
                        else
                            dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = "";

                        if (result.Text != null)
                            dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = result.Text;
                        else
                            dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = "";
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Writes a reply record from fixed values instead of a result object. The values are
        /// Accepted, NotAvailable as type and reason, OK as the query code, and 0 remaining out of
        /// 1 total. The given error text is stored in Text.
        /// </summary>
        public static bool LogPatientPolicyStatusResponse(string dbConnStr, Guid policyStatusId, 
                                                        string messageId, string error)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientPolicyStatusResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@PolicyStatusId", SqlDbType.UniqueIdentifier).Value = policyStatusId;
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId;
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = "Accepted";
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = "NotAvailable";
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = "NotAvailable";
                        dbCommand.Parameters.Add("@QueryResponseCode", SqlDbType.NVarChar).Value = "OK";
                        dbCommand.Parameters.Add("@RemainingResponses", SqlDbType.NVarChar).Value = "0";
                        dbCommand.Parameters.Add("@TotalResponses", SqlDbType.NVarChar).Value = "1";
                        dbCommand.Parameters.Add("@ResultPayload", SqlDbType.NVarChar).Value = string.Empty;
                        dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = "";
                        dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = error;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Marks a patient's insurance check as complete by setting ResponseStatus to 1, and
        /// inserts the cache row when none exists. The inserted row gets a fixed default
        /// VerificationDate, so IsVerificationDateToday still returns false for it until that date
        /// equals today.
        /// </summary>
        public static bool SaveInsuranceStatus(string dbConnStr, string patientCode)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    // INSERT INSURANCE STATUS
                    using (SqlCommand dbCommand = new SqlCommand("UPDATE G1PatientInsuranceDetails SET ResponseStatus = 1 WHERE PatientCode = @PatientCode", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
                        // ExecuteNonQuery returns the number of rows the UPDATE matched. Fewer
                        // than one means there is no cache row for this patient, which triggers
                        // the INSERT on the same connection.
                        int rows = dbCommand.ExecuteNonQuery();
                        if (rows < 1)
                        {
                            // The default date goes into the SQL as yyyyMMdd, a form SQL Server
                            // reads the same way under any language or date-format setting.
                            DateTime defaultDate = new DateTime(1900, 1, 1);
                            using (SqlCommand dbCommand2 = new SqlCommand("INSERT INTO G1PatientInsuranceDetails (PatientCode, ResponseStatus, VerificationDate) VALUES (@PatientCode, 1, '" + defaultDate.ToString("yyyyMMdd") + "')", dbConn))
                            {
                                dbCommand2.CommandType = CommandType.Text;
                                dbCommand2.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
                                dbCommand2.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Saving Health Insurance.
        /// </summary>
        public static bool SaveHealthInsurance(string dbConnStr, string patientCode, System.Xml.XmlDocument xmlResult)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // Saves the basic policy from an insurance reply through
                // g1_LogPatientInsuranceDetailsBasic. Each field is the text of the first element
                // with that tag anywhere in xmlResult. A missing tag makes Item(0) null and
                // InnerText throws, so all seven tags must be present. VerificationDate is today's
                // date, passed as a yyyyMMdd string through GlobalFunctions.ConvertToDate.
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsBasic", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode;

                        System.Xml.XmlNodeList itemList = null;

                        // GetElementsByTagName searches the whole document at any depth. If a tag
                        // occurs more than once, only its first occurrence in document order is
                        // used.
                        itemList = xmlResult.GetElementsByTagName("OsiguravateljITipPolice");
                        dbCommand.Parameters.Add("@InsuranceCompanyInsType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlResult.GetElementsByTagName("BrojPolice");
                        dbCommand.Parameters.Add("@InsuranceNo", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlResult.GetElementsByTagName("TipPoliceOsiguranja");
                        dbCommand.Parameters.Add("@InsuranceType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlResult.GetElementsByTagName("StatusPolice");
                        dbCommand.Parameters.Add("@InsuranceStatus", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        dbCommand.Parameters.Add("@VerificationDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));

                        itemList = xmlResult.GetElementsByTagName("Od");
                        // Od and Do are passed through ConvertToDate in the same way as the
                        // verification date and bound as SmallDateTime.
                        dbCommand.Parameters.Add("@StartInsuranceDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(itemList.Item(0).InnerText);

                        itemList = xmlResult.GetElementsByTagName("Do");
                        dbCommand.Parameters.Add("@EndInsuranceDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(itemList.Item(0).InnerText);

                        itemList = xmlResult.GetElementsByTagName("Osiguravatelj");
                        dbCommand.Parameters.Add("@InsuranceCompany", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        public static bool SaveHealthInsurance(string dbConnStr, string patientCode, string insuranceNo, string status)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // Saves a basic policy without a reply document. The company and type labels are
                // fixed, and the verification, start and end dates are all set to today's date.
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsBasic", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode;

                        dbCommand.Parameters.Add("@InsuranceCompanyInsType", SqlDbType.NVarChar).Value = "HZZO";
                        dbCommand.Parameters.Add("@InsuranceNo", SqlDbType.NVarChar).Value = insuranceNo;
                        dbCommand.Parameters.Add("@InsuranceType", SqlDbType.NVarChar).Value = "Osnovno";
                        dbCommand.Parameters.Add("@InsuranceStatus", SqlDbType.NVarChar).Value = status;
                        dbCommand.Parameters.Add("@VerificationDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
                        dbCommand.Parameters.Add("@StartInsuranceDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
                        dbCommand.Parameters.Add("@EndInsuranceDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
                        dbCommand.Parameters.Add("@InsuranceCompany", SqlDbType.NVarChar).Value = "HZZO";
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Saving Health AddIns.
        /// </summary>
        public static bool SaveHealthAddIns(string dbConnStr, string patientCode, System.Xml.XmlDocument xmlResult)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // Reads the tags the same way as the XML form of SaveHealthInsurance, but sends
                // the values to g1_LogPatientInsuranceDetailsAddIns under the AddIns parameter
                // names. The same seven tags must be present.
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsAddIns", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode;

                        System.Xml.XmlNodeList itemList = null;

                        itemList = xmlResult.GetElementsByTagName("OsiguravateljITipPolice");
                        dbCommand.Parameters.Add("@AddInsCompanyInsType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlResult.GetElementsByTagName("BrojPolice");
                        dbCommand.Parameters.Add("@AddInsNo", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlResult.GetElementsByTagName("TipPoliceOsiguranja");
                        dbCommand.Parameters.Add("@AddInsType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlResult.GetElementsByTagName("StatusPolice");
                        dbCommand.Parameters.Add("@AddInsStatus", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        // As in SaveHealthInsurance, the verification date is today, while the
                        // start and end dates come from the Od and Do tags.
                        dbCommand.Parameters.Add("@VerificationDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));

                        itemList = xmlResult.GetElementsByTagName("Od");
                        dbCommand.Parameters.Add("@StartAddInsDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(itemList.Item(0).InnerText);

                        itemList = xmlResult.GetElementsByTagName("Do");
                        dbCommand.Parameters.Add("@EndAddInsDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(itemList.Item(0).InnerText);

                        itemList = xmlResult.GetElementsByTagName("Osiguravatelj");
                        dbCommand.Parameters.Add("@InsuranceCompany", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        public static bool SaveHealthAddIns(string dbConnStr, string patientCode, string addInsNo, string status)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // Saves through the AddIns procedure with fixed labels, the given number and
                // status, and today's date for all three date parameters.
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsAddIns", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode;

                        dbCommand.Parameters.Add("@AddInsCompanyInsType", SqlDbType.NVarChar).Value = "HZZO";
                        dbCommand.Parameters.Add("@AddInsNo", SqlDbType.NVarChar).Value = addInsNo;
                        dbCommand.Parameters.Add("@AddInsType", SqlDbType.NVarChar).Value = "Dopunsko";
                        dbCommand.Parameters.Add("@AddInsStatus", SqlDbType.NVarChar).Value = status;
                        dbCommand.Parameters.Add("@VerificationDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
                        dbCommand.Parameters.Add("@StartAddInsDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
                        dbCommand.Parameters.Add("@EndAddInsDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
                        dbCommand.Parameters.Add("@InsuranceCompany", SqlDbType.NVarChar).Value = "HZZO";
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        #endregion

        #region List

        /// <summary>
        /// Records an outgoing request to retrieve a patient's prescriptions, keyed by requestGuid,
        /// with the cash register number, the patient code and the code's type.
        /// </summary>
        public static bool SaveSendRetrievePrescriptionHRV(string dbConnStr, Guid requestGuid, int cashRegister, string patientCode, int patientCodeType)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                // MS SQL
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogRequestByPatientRequest", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@CashRegister", SqlDbType.Int).Value = cashRegister;
                        dbCommand.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = requestGuid;
                        // RequestType is passed as the single character 'P' in an NChar parameter.
                        dbCommand.Parameters.Add("@RequestType", SqlDbType.NChar).Value = 'P';
                        dbCommand.Parameters.Add("@PatientCodeType", SqlDbType.Int).Value = patientCodeType;
                        dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = patientCode;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Stores the reply to a retrieval request under requestGuid. Every optional field of the
        /// reply becomes a string, empty when null. The ResultPayload column receives an empty
        /// string. When a payload is present, it is parsed and written to a file named
        /// RetrieveResponse_ followed by requestGuid and .xml, through LogXml.Log.
        /// </summary>
        public static bool SaveResultSendRetrievePrescriptionHRV(string dbConnStr, Guid requestGuid, IRetrievePrescriptionHRVRequestResult result)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                string recipientFirstName = "";
                string recipientID = "";
                string recipientLastName = "";
                string recipientMedicalInstitutionId = "";
                string requestId = "";
                string responseId = "";
                string responseSendingTime = "";
                string resultPayload = "";
                string text = "";

                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogRequestByPatientResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();

                        // The property values are converted with ToString only after the null
                        // test, so a null never reaches ToString.
                        if (result.RecipientFirstName != null)
                            recipientFirstName = result.RecipientFirstName.ToString();

                        if (result.RecipientID != null)
                            recipientID = result.RecipientID.ToString();

                        if (result.RecipientLastName != null)
                            recipientLastName = result.RecipientLastName.ToString();

                        if (result.RecipientMedicalInstitutionId != null)
                            recipientMedicalInstitutionId = result.RecipientMedicalInstitutionId.ToString();

                        if (result.RequestId != null)
                            requestId = result.RequestId.ToString();

                        if (result.ResponseId != null)
                            responseId = result.ResponseId.ToString();

                        if (result.ResponseSendingTime != null)
                            responseSendingTime = result.ResponseSendingTime.ToString();

                        if (result.ResultPayload != null)
                            resultPayload = result.ResultPayload;

                        if (result.Text != null)
                            text = result.Text.ToString();

                        // requestGuid, not the reply's own RequestId, is the key; the reply's
                        // RequestId is stored separately as RequestIdWrap.
                        dbCommand.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = requestGuid;
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = result.AckCode.ToString();
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
                        dbCommand.Parameters.Add("@PharmacistFirstName", SqlDbType.NVarChar).Value = recipientFirstName;
                        dbCommand.Parameters.Add("@PharmacistCode", SqlDbType.NVarChar).Value = recipientID;
                        dbCommand.Parameters.Add("@PharmacistLastName", SqlDbType.NVarChar).Value = recipientLastName;
                        dbCommand.Parameters.Add("@PharmacistFirmCode", SqlDbType.NVarChar).Value = recipientMedicalInstitutionId;
                        dbCommand.Parameters.Add("@RequestIdWrap", SqlDbType.NVarChar).Value = requestId;
                        dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = responseId;
                        dbCommand.Parameters.Add("@ResponseSendingTime", SqlDbType.NVarChar).Value = responseSendingTime;
                        dbCommand.Parameters.Add("@ResultPayload", SqlDbType.NVarChar).Value = string.Empty;
                        dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = text;

                        // The file is written before the database call. An exception from LoadXml
                        // on malformed payload XML, or from LogXml.Log, stops the method before
                        // ExecuteNonQuery.
                        if (resultPayload != string.Empty)
                        {
                            System.Xml.XmlDocument xmlResult = new System.Xml.XmlDocument();
                            xmlResult.LoadXml(resultPayload);
                            string filename = "RetrieveResponse_" + requestGuid.ToString() + ".xml";
                            LogXml.Log(xmlResult, filename);
                        }

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Records a takeover request that links takeoverId to the prescription Guid. A reported
        /// row count of zero counts as failure: both IDs are logged at Fatal and an exception is
        /// thrown.
        /// </summary>
        public static bool SaveSendTakeoverPrescriptionHRV(string dbConnStr, Guid takeoverId, Guid g1PrescriptionGuid)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescTakeoverRequest", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@TakeoverId", SqlDbType.UniqueIdentifier).Value = takeoverId;
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;

                        // ExecuteNonQuery reports -1 when the procedure sets NOCOUNT ON. The zero
                        // check therefore fires only when a count is actually reported and it is
                        // zero.
                        int rows = dbCommand.ExecuteNonQuery();
                        if (rows == 0)
                        {
                            HCWebService.log.Fatal("Nije upisan TakeoverId, G1PrescriptionId u tablicu G1PrescTakeover.");
                            HCWebService.log.Fatal("TakeoverId: " + takeoverId.ToString());
                            HCWebService.log.Fatal("G1PrescriptionId: " + g1PrescriptionGuid.ToString());
                            throw new Exception("Nije upisan TakeoverId, G1PrescriptionId u tablicu G1PrescTakeover.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Stores the reply to a takeover request under takeoverId, with the pharmacist fields from
        /// the reply, the error description from the caller and the reply's Text.
        /// </summary>
        public static bool SaveResultSendTakeoverPrescriptionHRV(string dbConnStr, Guid takeoverId, ITakeoverPrescriptionHRVResult result,
                                                            string resultPayload, string errorDescription)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            // The fallbacks are declared before the try, so each starts empty and is replaced only
            // by a non-null value from the reply.
            string recipientFirstName = string.Empty;
            string recipientID = string.Empty;
            string recipientLastName = string.Empty;
            string recipientMedicalInstitutionId = string.Empty;
            string requestId = string.Empty;
            string responseId = string.Empty;
            string responseSendingTime = string.Empty;
            string text = string.Empty;
            try
            {
                if (result.RecipientFirstName != null)
                    recipientFirstName = result.RecipientFirstName;

                if (result.RecipientID != null)
                    recipientID = result.RecipientID;

                if (result.RecipientLastName != null)
                    recipientLastName = result.RecipientLastName;

                if (result.RecipientMedicalInstitutionId != null)
                    recipientMedicalInstitutionId = result.RecipientMedicalInstitutionId;

                if (result.RequestId != null)
                    requestId = result.RequestId;

                if (result.ResponseId != null)
                    responseId = result.ResponseId;

                if (result.ResponseSendingTime != null)
                    responseSendingTime = result.ResponseSendingTime;

                if (result.Text != null)
                    text = result.Text.ToString();

                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescTakeoverResponse", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        // Apart from the ErrorDescription parameter, the fields match those stored
                        // for a retrieval reply by SaveResultSendRetrievePrescriptionHRV.
                        dbCommand.Parameters.Add("@TakeoverId", SqlDbType.UniqueIdentifier).Value = takeoverId;
                        dbCommand.Parameters.Add("@AckCode", SqlDbType.NVarChar).Value = result.AckCode.ToString();
                        dbCommand.Parameters.Add("@MessageTypeCode", SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
                        dbCommand.Parameters.Add("@PharmacistFirstName", SqlDbType.NVarChar).Value = recipientFirstName;
                        dbCommand.Parameters.Add("@PharmacistCode", SqlDbType.NVarChar).Value = recipientID;
                        dbCommand.Parameters.Add("@PharmacistLastName", SqlDbType.NVarChar).Value = recipientLastName;
                        dbCommand.Parameters.Add("@PharmacistFirmCode", SqlDbType.NVarChar).Value = recipientMedicalInstitutionId;
                        dbCommand.Parameters.Add("@RequestIdWrap", SqlDbType.NVarChar).Value = requestId;
                        dbCommand.Parameters.Add("@ResponseIdWrap", SqlDbType.NVarChar).Value = responseId;
                        dbCommand.Parameters.Add("@ResponseSendingTime", SqlDbType.NVarChar).Value = responseSendingTime;
                        dbCommand.Parameters.Add("@ResultPayload", SqlDbType.NVarChar).Value = string.Empty;
                        // errorDescription is passed as it is; a null becomes an unsent parameter,
                        // not SQL NULL.
                        dbCommand.Parameters.Add("@ErrorDescription", SqlDbType.NVarChar).Value = errorDescription;
                        dbCommand.Parameters.Add("@Text", SqlDbType.NVarChar).Value = text;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Marks the prescription's takeover as done by calling g1_LogPrescTakeoverSuccess with
        /// status 1. Unlike most of the methods around it, this one logs an exception at Fatal and
        /// returns false instead of throwing.
        /// </summary>
        public static bool SaveTakeoverPrescriptionHRVStatus(string dbConnStr, Guid g1PrescriptionGuid)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescTakeoverSuccess", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
                        dbCommand.Parameters.Add("@TakeOverStatus", SqlDbType.Int).Value = 1;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.ToString());
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        public static bool SaveResultSendTakeoverPrescriptionHRV(string dbConnStr, Guid takeoverId, string reasonCode, string errorDescription)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            // Fills in an existing G1PrescTakeover row: AckCode is set to the name of
            // AckTypeCode.Accepted, and the given reason and description are stored. A takeoverId
            // with no row updates nothing and still returns true. Exceptions are logged and
            // returned as false.
            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    // AckCode and the Guid are written into the SQL text. Only reasonCode and
                    // errorDescription are parameters, and each is sent as an empty string when
                    // null.
                    using (SqlCommand dbCommand = new SqlCommand("UPDATE G1PrescTakeover SET AckCode = '" + AckTypeCode.Accepted.ToString() + "', ReasonCode = @ReasonCode, ErrorDescription = @ErrorDescription WHERE TakeoverId = '" + takeoverId.ToString() + "'", dbConn))
                    {
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Parameters.Add("@ReasonCode", SqlDbType.NVarChar).Value = reasonCode ?? string.Empty;
                        dbCommand.Parameters.Add("@ErrorDescription", SqlDbType.NVarChar).Value = errorDescription ?? string.Empty;
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                HCWebService.log.Fatal(e.ToString());
                return false;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Returns the PrescriptionCode of a prescription through g1_GetG1Prescription. It throws,
        /// with a distinct message, when the row is missing, when the code is NULL, or when the
        /// code is empty.
        /// </summary>
        public static bool GetG1PrescriptionCode(string dbConnStr, Guid g1PrescriptionId, out string prescriptionCode)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            prescriptionCode = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_GetG1Prescription", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                                throw new Exception("Greška:Ne postoji recept za preuzimanje.");

                            int idx = dr.GetOrdinal("PrescriptionCode");
                            if (dr.IsDBNull(idx))
                                throw new Exception("Greška:Ne postoji jedinstvena oznaka recepta sa sustava CEZIH.");

                            // The code is not trimmed, so a value made only of spaces passes the
                            // empty test.
                            prescriptionCode = dr.GetString(dr.GetOrdinal("PrescriptionCode"));
                            if (prescriptionCode == string.Empty)
                                throw new Exception("Greška: 'prescriptionCode' je prazan (string.Empty).");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Records the message ID and prescription code used for the result identified by resultId.
        /// </summary>
        public static bool LogPrescResultMessageId(string dbConnStr, Guid resultId, string prescriptionCode, string messageId)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescResultMessageId", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@ResultId", SqlDbType.UniqueIdentifier).Value = resultId;
                        dbCommand.Parameters.Add("@PrescriptionCode", SqlDbType.NVarChar).Value = prescriptionCode;
                        dbCommand.Parameters.Add("@MessageId", SqlDbType.NVarChar).Value = messageId;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Reads the code, serial number, drug type, application and unit of a prescription through
        /// g1_GetG1Prescription. Each column is read with GetString without a NULL test, so any
        /// NULL among the five throws, and the caller gets only the exception.
        /// </summary>
        public static bool GetG1Prescription(string dbConnStr, Guid resultId, Guid g1PrescriptionId, out string prescriptionCode,
                                out string serialNo, out string drugType, out string application, out string unit)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            prescriptionCode = string.Empty;
            serialNo = string.Empty;
            drugType = string.Empty;
            application = string.Empty;
            unit = string.Empty;
            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_GetG1Prescription", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                // The message carries the Guid in quotes, so the missing
                                // identifier can be read straight from the log.
                                throw new Exception("Greška:Ne postoji recept za slanje odgovora. G1PrescriptionId = '" + g1PrescriptionId.ToString() + "'");
                            }

                            prescriptionCode = dr.GetString(dr.GetOrdinal("PrescriptionCode"));
                            serialNo = dr.GetString(dr.GetOrdinal("SerialNo"));
                            drugType = dr.GetString(dr.GetOrdinal("DrugType"));
                            application = dr.GetString(dr.GetOrdinal("Application"));
                            unit = dr.GetString(dr.GetOrdinal("Unit"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Reads the prescribing doctor's names and codes and the prescription code from the same
        /// procedure. A missing row is logged with its Guid at Fatal before the exception is
        /// thrown, and any NULL among the five columns also throws.
        /// </summary>
        public static bool GetG1Prescription(string dbConnStr, Guid g1PrescriptionGuid,
                        out string doctorFirstName, out string doctorLastName,
                        out string doctorCode, out string doctorFirmCode,
                        out string prescriptionCode)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            doctorFirstName = string.Empty;
            doctorLastName = string.Empty;
            doctorCode = string.Empty;
            doctorFirmCode = string.Empty;
            prescriptionCode = string.Empty;

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_GetG1Prescription", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.Add("@G1PrescriptionId", SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;

                        using (SqlDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                HCWebService.log.Fatal("SendResult::Ne postoji G1PrescriptionId = '" + g1PrescriptionGuid.ToString() + "'");
                                throw new Exception("Greška:Ne postoji recept za slanje odgovora.");
                            }

                            doctorFirstName = dr.GetString(dr.GetOrdinal("DoctorFirstName"));
                            doctorLastName = dr.GetString(dr.GetOrdinal("DoctorLastName"));
                            doctorCode = dr.GetString(dr.GetOrdinal("DoctorCode"));
                            doctorFirmCode = dr.GetString(dr.GetOrdinal("DoctorFirmCode"));
                            prescriptionCode = dr.GetString(dr.GetOrdinal("PrescriptionCode"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }

            return true;
        }

        /// <summary>
        /// Saves one prescription from a patient list reply through
        /// g1_LogPrescListRequestByPatient. Most values come from xmlDoc and the doctor fields from
        /// prescription.Author. Each tag is looked up across the whole document, and only its first
        /// occurrence is used. Some parameters get an empty default when their tag is missing;
        /// others are simply not added, and then the procedure's default applies or the call fails.
        /// </summary>
        public static bool SaveListRequestByPatientPrescriptionHRV(string dbConnStr, Guid requestId, IPrescriptionHRVRequest prescription, System.Xml.XmlDocument xmlDoc)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescListRequestByPatient", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;

                        dbCommand.Parameters.Clear();

                        System.Xml.XmlNodeList itemList = null;

                        dbCommand.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = requestId;

                        // IdentifikatorRecepta, VrstaRecepta, DatumVrijemePropisivanja and the
                        // numeric flags below have no fallback, so their parameter is left out
                        // when the tag is absent.
                        itemList = xmlDoc.GetElementsByTagName("IdentifikatorRecepta");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@PrescriptionCode", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlDoc.GetElementsByTagName("SerijskiBroj");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@SerialNo", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                        else
                            dbCommand.Parameters.Add("@SerialNo", SqlDbType.NVarChar).Value = "";

                        itemList = xmlDoc.GetElementsByTagName("VrstaRecepta");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@PrescType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlDoc.GetElementsByTagName("Napomena");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Comment", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                        else
                            dbCommand.Parameters.Add("@Comment", SqlDbType.NVarChar).Value = "";

                        itemList = xmlDoc.GetElementsByTagName("DatumVrijemePropisivanja");
                        // The prescribing timestamp goes through
                        // GlobalFunctions.ConvertToDateTime, not ConvertToDate, and is bound as
                        // SmallDateTime.
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@PrescDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDateTime(itemList.Item(0).InnerText);

                        itemList = xmlDoc.GetElementsByTagName("Hitno");
                        // Convert.ToInt32 parses the text, so "1" gives 1. Text that is not a
                        // whole number throws FormatException, and the whole save fails.
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Urgent", SqlDbType.Int).Value = Convert.ToInt32(itemList.Item(0).InnerText);

                        itemList = xmlDoc.GetElementsByTagName("PrekoracenaMaksimalnaDoza");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Overdose", SqlDbType.Int).Value = Convert.ToInt32(itemList.Item(0).InnerText);

                        itemList = xmlDoc.GetElementsByTagName("LijekSadrziOpojneDroge");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Narcotic", SqlDbType.Int).Value = Convert.ToInt32(itemList.Item(0).InnerText);

                        itemList = xmlDoc.GetElementsByTagName("PonovljiviRecept");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@ReissueTotal", SqlDbType.Int).Value = Convert.ToInt32(itemList.Item(0).InnerText);

                        itemList = xmlDoc.GetElementsByTagName("ZamjenskiLijek");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Substitution", SqlDbType.Int).Value = Convert.ToInt32(itemList.Item(0).InnerText);

                        itemList = xmlDoc.GetElementsByTagName("NacinIsporuke");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@DeliveryType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlDoc.GetElementsByTagName("Ocevidnik");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@NarcoticJournal", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                        else
                            dbCommand.Parameters.Add("@NarcoticJournal", SqlDbType.NVarChar).Value = "";

                        itemList = xmlDoc.GetElementsByTagName("Primarna_SekundarnaPrevencija");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Prevention", SqlDbType.Int).Value = Convert.ToInt32(itemList.Item(0).InnerText);

                        // The container tag only decides whether the child tags are searched.
                        // IdentifikatorPrijave and TipPrijave are still found anywhere in the
                        // document, not only inside PrijavaOzljedeBolesti.
                        itemList = xmlDoc.GetElementsByTagName("PrijavaOzljedeBolesti");
                        if (itemList.Count > 0)
                        {
                            itemList = xmlDoc.GetElementsByTagName("IdentifikatorPrijave");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@OrpbNo", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@OrpbNo", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("TipPrijave");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@OrpbType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@OrpbType", SqlDbType.NVarChar).Value = "";
                        }
                        else
                        {
                            dbCommand.Parameters.Add("@OrpbNo", SqlDbType.NVarChar).Value = "";
                            dbCommand.Parameters.Add("@OrpbType", SqlDbType.NVarChar).Value = "";
                        }

                        // Drug details are read only when LijekoviISupstance exists. Otherwise
                        // none of the drug parameters is added, including Application and Unit,
                        // whose empty fallbacks exist only inside this block.
                        itemList = xmlDoc.GetElementsByTagName("LijekoviISupstance");
                        if (itemList.Count > 0)
                        {
                            itemList = xmlDoc.GetElementsByTagName("TipLijekaSupstance");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@DrugType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                            itemList = xmlDoc.GetElementsByTagName("SifraLijekaSupstance");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Atc", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                            itemList = xmlDoc.GetElementsByTagName("NacinUpotrebe");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Application", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@Application", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("Kolicina");
                            // Quantity is parsed with the en-US culture, so a dot is the decimal
                            // separator whatever the server's culture: "2.5" gives 2.5. A comma
                            // form such as "2,5" is read as 25, because en-US treats the comma as
                            // a group separator.
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Qty", SqlDbType.Decimal).Value = Convert.ToDecimal(itemList.Item(0).InnerText, new CultureInfo("en-US"));

                            itemList = xmlDoc.GetElementsByTagName("Jedinica");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Unit", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@Unit", SqlDbType.NVarChar).Value = "";
                        }

                        itemList = xmlDoc.GetElementsByTagName("Dijagnoza");
                        if (itemList.Count > 0)
                        {
                            // Sifra is taken as the first element of that name anywhere in the
                            // document. It is the diagnosis code only when no other Sifra element
                            // comes earlier.
                            itemList = xmlDoc.GetElementsByTagName("Sifra");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@ICDCode", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                        }

                        // Everything in this block, including OverseerType and SpecialistCode, is
                        // skipped when the document has no Pacijent element.
                        itemList = xmlDoc.GetElementsByTagName("Pacijent");
                        if (itemList.Count > 0)
                        {
                            itemList = xmlDoc.GetElementsByTagName("IdentifikacijskiBroj");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@PatientCode", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                            itemList = xmlDoc.GetElementsByTagName("TipIdentifikacije");
                            if (itemList.Count > 0)
                            {
                                // Maps the identification type text to a number: MBOsiguraneOsobe
                                // gives 0, BrojBolesnickogListaINO 1, BrojPutovnice 2,
                                // BrojEuropskeKarteZO 3 and HZZOBrojOsiguraneOsobe 4. Any other
                                // text, compared case-sensitively, is stored as -1.
                                int patientCodeType = -1;
                                string codeType = itemList.Item(0).InnerText;
                                if (codeType == "MBOsiguraneOsobe")
                                    patientCodeType = 0;
                                else if (codeType == "BrojBolesnickogListaINO")
                                    patientCodeType = 1;
                                else if (codeType == "BrojPutovnice")
                                    patientCodeType = 2;
                                else if (codeType == "BrojEuropskeKarteZO")
                                    patientCodeType = 3;
                                else if (codeType == "HZZOBrojOsiguraneOsobe")
                                    patientCodeType = 4;
                                dbCommand.Parameters.Add("@PatientCodeType", SqlDbType.Int).Value = patientCodeType;
                            }

                            itemList = xmlDoc.GetElementsByTagName("Ime");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@PatientFirstName", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@PatientFirstName", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("Prezime");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@PatientLastName", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@PatientLastName", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("Spol");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Sex", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@Sex", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("DatumRodjenja");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@BirthDate", SqlDbType.DateTime).Value = GlobalFunctions.ConvertToDate(itemList.Item(0).InnerText);
                            else
                                dbCommand.Parameters.Add("@BirthDate", SqlDbType.NVarChar).Value = "";
                            itemList = xmlDoc.GetElementsByTagName("DrzavaOsiguranja");
                            // StateCode falls back to a single space rather than an empty string.
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@StateCode", SqlDbType.NChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@StateCode", SqlDbType.NChar).Value = " ";

                            itemList = xmlDoc.GetElementsByTagName("OslobodenjeOdSudjelovanja");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@OOSCode", SqlDbType.NChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@OOSCode", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("DopunskoOsiguranje");
                            if (itemList.Count > 0)
                            {
                                // DavateljOsiguranja and BrojPolice are searched document-wide.
                                // When DopunskoOsiguranje is present but one of them is missing,
                                // that parameter is left out rather than set to empty.
                                itemList = xmlDoc.GetElementsByTagName("DavateljOsiguranja");
                                if (itemList.Count > 0)
                                    dbCommand.Parameters.Add("@AddInsCode", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                                itemList = xmlDoc.GetElementsByTagName("BrojPolice");
                                if (itemList.Count > 0)
                                    dbCommand.Parameters.Add("@AddInsNo", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            }
                            else
                            {
                                dbCommand.Parameters.Add("@AddInsCode", SqlDbType.NVarChar).Value = "";
                                dbCommand.Parameters.Add("@AddInsNo", SqlDbType.NVarChar).Value = "";
                            }

                            // Only a SPECIALIST overseer is stored with its type name and
                            // OverseerId. Every other overseer type is stored as two empty
                            // strings.
                            if (prescription.overseerType == OverseerType.SPECIALIST)
                            {
                                dbCommand.Parameters.Add("@OverseerType", SqlDbType.NVarChar).Value = prescription.overseerType.ToString();
                                dbCommand.Parameters.Add("@SpecialistCode", SqlDbType.NVarChar).Value = prescription.OverseerId;
                            }
                            else
                            {
                                dbCommand.Parameters.Add("@OverseerType", SqlDbType.NVarChar).Value = "";
                                dbCommand.Parameters.Add("@SpecialistCode", SqlDbType.NVarChar).Value = "";
                            }
                        }

                        // The doctor fields come from the request object, not from xmlDoc.
                        // prescription.Author and its HCOrganization must be non-null, or this
                        // throws before the save.
                        dbCommand.Parameters.Add("@DoctorFirstName", SqlDbType.NVarChar).Value = prescription.Author.FirstName;
                        dbCommand.Parameters.Add("@DoctorCode", SqlDbType.NVarChar).Value = prescription.Author.InstanceIdentifier;
                        dbCommand.Parameters.Add("@DoctorLastName", SqlDbType.NVarChar).Value = prescription.Author.LastName;
                        dbCommand.Parameters.Add("@DoctorFirmCode", SqlDbType.NVarChar).Value = prescription.Author.HCOrganization.InstanceIdentifier;

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        /// <summary>
        /// Saves the details of a reply through g1_LogPrescListRequestByPatientReissue. The
        /// pharmacist and sender address come from reissue.Author, and the rest comes from xmlDoc.
        /// IdentifikatorOdgovora, IdentifikatorRecepta and InformacijaOIzdavanjuLijeka are required
        /// tags. The drug tags are read only when the answer is PRESC_RESULT_OK.
        /// </summary>
        public static bool SavePrescReissueDetails(string _dbConnStr, Guid requestId, IPrescriptionHRVResponse reissue, System.Xml.XmlDocument xmlDoc)
        {
            // Impersonacija kojom se korisnički račun spaja na MS SQL Server.
            if (!GlobalFunctions.ImpersonateValidUser())
            {
                HCWebService.log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ana Kovač.");
            }

            try
            {
                using (SqlConnection dbConn = new SqlConnection(_dbConnStr))
                {
                    dbConn.Open();

                    using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescListRequestByPatientReissue", dbConn))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;
                        dbCommand.Parameters.Clear();
                        System.Xml.XmlNodeList itemList = null;
                        dbCommand.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = requestId;
                        dbCommand.Parameters.Add("@MedicalActivity", SqlDbType.NVarChar).Value = reissue.MedicalActivity;
                        // The sender address is built as City, a comma and a space, then
                        // StreetName; a null part becomes empty in the concatenation.
                        dbCommand.Parameters.Add("@AddressSender", SqlDbType.NVarChar).Value = reissue.Author.HCOrganization.Address.City + ", " + reissue.Author.HCOrganization.Address.StreetName;
                        dbCommand.Parameters.Add("@PharmacistFirstName", SqlDbType.NVarChar).Value = reissue.Author.FirstName;
                        dbCommand.Parameters.Add("@PharmacistCode", SqlDbType.NVarChar).Value = reissue.Author.InstanceIdentifier;
                        dbCommand.Parameters.Add("@PharmacistLastName", SqlDbType.NVarChar).Value = reissue.Author.LastName;
                        dbCommand.Parameters.Add("@PharmacistFirmCode", SqlDbType.NVarChar).Value = reissue.Author.HCOrganization.InstanceIdentifier;
                        // RoleCode is stored as its ToString text.
                        dbCommand.Parameters.Add("@RoleCode", SqlDbType.NVarChar).Value = reissue.Author.RoleCode.ToString();

                        itemList = xmlDoc.GetElementsByTagName("IdentifikatorOdgovora");
                        dbCommand.Parameters.Add("@ResponseIdSender", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlDoc.GetElementsByTagName("IdentifikatorRecepta");
                        dbCommand.Parameters.Add("@PrescriptionCode", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        itemList = xmlDoc.GetElementsByTagName("SerijskiBroj");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@SerialNo", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                        else
                            dbCommand.Parameters.Add("@SerialNo", SqlDbType.NVarChar).Value = "";

                        itemList = xmlDoc.GetElementsByTagName("Napomena");
                        if (itemList.Count > 0)
                            dbCommand.Parameters.Add("@Comment", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                        else
                            dbCommand.Parameters.Add("@Comment", SqlDbType.NVarChar).Value = "";

                        itemList = xmlDoc.GetElementsByTagName("InformacijaOIzdavanjuLijeka");
                        // answer is compared exactly and case-sensitively. Any other value,
                        // including an empty one, takes the placeholder branch.
                        string answer = itemList.Item(0).InnerText;
                        dbCommand.Parameters.Add("@Answer", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                        if (answer == "PRESC_RESULT_OK")
                        {
                            // In the OK branch, VrijemeIzdavanjaLijeka, TipLijekaSupstance,
                            // SifraLijekaSupstance and Kolicina are required. A missing one throws
                            // because Item(0) returns null.
                            itemList = xmlDoc.GetElementsByTagName("VrijemeIzdavanjaLijeka");
                            dbCommand.Parameters.Add("@IssueDate", SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDateTime(itemList.Item(0).InnerText);

                            itemList = xmlDoc.GetElementsByTagName("TipLijekaSupstance");
                            dbCommand.Parameters.Add("@DrugType", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                            itemList = xmlDoc.GetElementsByTagName("SifraLijekaSupstance");
                            dbCommand.Parameters.Add("@Atc", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;

                            itemList = xmlDoc.GetElementsByTagName("NacinUpotrebe");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Application", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@Application", SqlDbType.NVarChar).Value = "";

                            itemList = xmlDoc.GetElementsByTagName("Kolicina");
                            // Kolicina is parsed with the en-US culture, so "1.5" is read as 1.5.
                            dbCommand.Parameters.Add("@Qty", SqlDbType.Decimal).Value = Convert.ToDecimal(itemList.Item(0).InnerText, new CultureInfo("en-US"));

                            itemList = xmlDoc.GetElementsByTagName("Jedinica");
                            if (itemList.Count > 0)
                                dbCommand.Parameters.Add("@Unit", SqlDbType.NVarChar).Value = itemList.Item(0).InnerText;
                            else
                                dbCommand.Parameters.Add("@Unit", SqlDbType.NVarChar).Value = "";
                        }
                        else
                        {
                            // Placeholders keep every drug parameter present for the procedure: a
                            // fixed default issue date, empty texts and a zero quantity.
                            dbCommand.Parameters.Add("@IssueDate", SqlDbType.SmallDateTime).Value = new DateTime(1900, 1, 1);
                            dbCommand.Parameters.Add("@DrugType", SqlDbType.NVarChar).Value = "";
                            dbCommand.Parameters.Add("@Atc", SqlDbType.NVarChar).Value = "";
                            dbCommand.Parameters.Add("@Application", SqlDbType.NVarChar).Value = "";
                            dbCommand.Parameters.Add("@Qty", SqlDbType.Decimal).Value = 0.0;
                            dbCommand.Parameters.Add("@Unit", SqlDbType.NVarChar).Value = "";
                        }

                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }

        #endregion

    }
}
