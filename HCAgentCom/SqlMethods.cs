/*
 * Static data-access helpers over SQL Server for the prescription integration. Each method opens
 * its own SqlConnection from a connection string, either passed in or the static
 * IntegrationComponent._dbConnStr, runs one stored procedure or short text query, and disposes the
 * connection before returning, so no connection or transaction is shared between calls. The
 * configuration readers at the top return bool with an out error text and mostly log through
 * IntegrationComponent.log, while many of the prescription, takeover and policy-status methods
 * rethrow every exception and otherwise return true. Related calls are tied together only by ids
 * the caller passes again, such as a ResultId, ReportId, CancelId, TakeoverId, PolicyStatusId or
 * message id. LogPatientPolicyStatusRequest, SaveInsuranceStatus and IsVerificationDateToday also
 * work together through the ResponseStatus column of G1PatientInsuranceDetails.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Xml;
using com.calvalin.healthcare;
using HCWebService;
using static HCAgentCom.HCAgentCom;

namespace HCAgentCom
{
	/// <summary>
	/// The class has no fields, so calls affect each other only through the database rows they read
	/// and write, and any of them can be called on its own.
	/// </summary>
	public static class SqlMethods
	{
		/// <summary>
		/// Loads the settings needed for a session over one connection: the card reader name and
		/// AID for this machine, EntityHzzoCode, the CEZIH URL parameter, the HzzoUserCode for the
		/// given mbo, and the XML-logging switch. Every value except the switch is trimmed and must
		/// be non-empty. The first one that is missing sets error, logs it at Info and returns
		/// false. Outputs already read keep their values, and the later ones stay empty.
		/// </summary>
		public static bool InitSqlParameters(string mbo, string dbConnStr,
										 out string smartCardReader, out string aid, 
										 out string cezihUrl, out string hzzoPharmacyCode, out string hzzoUserCode, out bool logXml, out string error)
		{
			// All outputs are assigned first so that every return path, including the catch,
			// leaves them defined. Callers should decide from the return value, not from whether a
			// string is empty.
			smartCardReader = string.Empty;
			aid = string.Empty;
			hzzoPharmacyCode = string.Empty;
			cezihUrl = string.Empty;
			hzzoUserCode = string.Empty;
			error = string.Empty;
			logXml = false;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					// The stored procedure gets this machine's host name from Dns.GetHostName, so
					// one shared database gives each workstation its own reader and AID. Only the
					// first row it returns is read.
					using (SqlCommand dbCommand = new SqlCommand("db_ComputersOnLan_GetParameters", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@ComputerName", System.Data.SqlDbType.NVarChar).Value = Dns.GetHostName();
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							// No row at all means this host has no entry, and it is reported with
							// the same message that GetSmartCardReader and GetAid use for their
							// own missing row.
							if (!dbReader.Read())
							{
								error = "Greška:Nije upisan WebServiceServer u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}

							// Smart Card Reader
							int colIndex = dbReader.GetOrdinal("G1SmartCardReader");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije odabran čitač kartica.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							// Trim runs before the empty check, so a value made only of spaces
							// fails exactly like NULL does.
							smartCardReader = dbReader.GetString(colIndex).Trim();
							if (smartCardReader == string.Empty)
							{
								error = "Greška:Nije odabran čitač kartica.";
								IntegrationComponent.log.Info(error);
								return false;
							}

							// AID
							colIndex = dbReader.GetOrdinal("AID");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							aid = dbReader.GetString(colIndex).Trim();
							if (aid == string.Empty)
							{
								error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
						// Each later command is created only after the previous reader's using
						// block has closed that reader. A connection without multiple active
						// result sets allows only one open reader at a time, so moving a command
						// inside an earlier reader block would make its ExecuteReader throw. The
						// Parameters query has no WHERE, so the first row the server returns is
						// used.
						using (SqlCommand dbCommand3 = new SqlCommand("SELECT EntityHzzoCode FROM Parameters", dbConnection))
						{
							dbCommand3.CommandType = System.Data.CommandType.Text;
							dbCommand3.Parameters.Clear();
							dbCommand3.Parameters.Add("@ComputerName", System.Data.SqlDbType.NVarChar).Value = Dns.GetHostName();
							using (SqlDataReader dbReader = dbCommand3.ExecuteReader())
							{
								if (!dbReader.Read())
								{
									error = "Greška:Ne postoji EntityHzzoCode u tablici Parameters.";
									IntegrationComponent.log.Info(error);
									return false;
								}
								// EntityHzzoCode
								int colIndex = dbReader.GetOrdinal("EntityHzzoCode");

								if (dbReader.IsDBNull(colIndex))
								{
									error = "Greška:Nije upisan EntityHzzoCode.";
									IntegrationComponent.log.Info(error);
									return false;
								}
								hzzoPharmacyCode = dbReader.GetString(colIndex).Trim();
								if (hzzoPharmacyCode == string.Empty)
								{
									error = "Greška:Nije upisan EntityHzzoCode.";
									IntegrationComponent.log.Info(error);
									return false;
								}
							}
							// Parameter is read as a name/value table: the row is chosen by
							// ParameterName and the setting is in its Value column. The same
							// pattern serves the URL and the flag lookups further down.
							using (SqlCommand dbCommand2 = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionCezihURL'", dbConnection))
							{
								dbCommand2.CommandType = System.Data.CommandType.Text;
								using (SqlDataReader dbReader = dbCommand2.ExecuteReader())
								{
									if (!dbReader.Read())
									{
										error = "Greška:Ne postoji EPrescriptionCezihURL u tablici Parameter.";
										IntegrationComponent.log.Info(error);
										return false;
									}
									// EPrescriptionCezihURL
									int colIndex = dbReader.GetOrdinal("Value");

									if (dbReader.IsDBNull(colIndex))
									{
										error = "Greška:Nije upisan EPrescriptionCezihURL.";
										IntegrationComponent.log.Info(error);
										return false;
									}
									cezihUrl = dbReader.GetString(colIndex).Trim();
									if (cezihUrl == string.Empty)
									{
										error = "Greška:Nije upisan EPrescriptionCezihURL.";
										IntegrationComponent.log.Info(error);
										return false;
									}
								}
								using (SqlCommand dbCommand5 = new SqlCommand("SELECT HzzoUserCode FROM Users where MBO = @Mbo", dbConnection))
								{
									dbCommand5.CommandType = System.Data.CommandType.Text;
									// A null mbo is sent as an empty string, not as DBNull, so it
									// can only match users whose MBO is empty. The error text then
									// shows nothing after the colon.
									dbCommand5.Parameters.Add("@Mbo", System.Data.SqlDbType.NVarChar).Value = mbo ?? string.Empty;
									using (SqlDataReader dbReader = dbCommand5.ExecuteReader())
									{
										if (!dbReader.Read())
										{
											error = "Greška:Ne postoji HzzoUserCode za MBO: " + mbo;
											IntegrationComponent.log.Info(error);
											return false;
										}
										// HzzoUserCode
										int colIndex = dbReader.GetOrdinal("HzzoUserCode");

										if (dbReader.IsDBNull(colIndex))
										{
											error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
											IntegrationComponent.log.Info(error);
											return false;
										}
										hzzoUserCode = dbReader.GetString(colIndex).Trim();
										if (hzzoUserCode == string.Empty)
										{
											error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
											IntegrationComponent.log.Info(error);
											return false;
										}
									}
									using (SqlCommand dbCommand6 = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'G1LogXMLMessage'", dbConnection))
									{
										dbCommand6.CommandType = System.Data.CommandType.Text;
										using (SqlDataReader dbReader = dbCommand6.ExecuteReader())
										{
											// The switch is cleared again here and set only by the
											// exact text "1". No row, NULL, "0", " 1" or "true"
											// all leave it false without failing the method, which
											// makes this the one optional value.
											logXml = false;
											if (dbReader.Read())
											{
												int colIndex = dbReader.GetOrdinal("Value");
												if (!dbReader.IsDBNull(colIndex))
												{
													var s = dbReader.GetString(colIndex);
													if (s == "1")
													{
														logXml = true;
													}
												}

											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Failures in Open, ExecuteReader or GetOrdinal, such as an unreachable server or
				// a renamed column, all arrive here. The exception is logged at Fatal, and error
				// gets the "Greška:" prefix plus ex.ToString(), so the caller sees false instead
				// of an exception.
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads only the card reader name, with the same checks and messages as the first step of
		/// InitSqlParameters. It uses a text query on ComputersOnLan filtered by ComputerName
		/// instead of the stored procedure. It returns true only with a trimmed, non-empty name.
		/// </summary>
		public static bool GetSmartCardReader(string dbConnStr, out string smartCardReader, out string error)
		{
			error = string.Empty;
			smartCardReader = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT G1SmartCardReader FROM ComputersOnLan WHERE ComputerName = @ComputerName", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						// The host name is compared as NVarChar. If several ComputersOnLan rows
						// carry this name, only the first one read is used.
						dbCommand.Parameters.Add("@ComputerName", System.Data.SqlDbType.NVarChar).Value = Dns.GetHostName();
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Nije upisan WebServiceServer u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}

							// Smart Card Reader
							int colIndex = dbReader.GetOrdinal("G1SmartCardReader");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije odabran čitač kartica.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							smartCardReader = dbReader.GetString(colIndex).Trim();
							if (smartCardReader == string.Empty)
							{
								error = "Greška:Nije odabran čitač kartica.";
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the AID column of this host's ComputersOnLan row, with the same three outcomes as
		/// GetSmartCardReader: no row, NULL, or a blank value after Trim each give false with a
		/// logged message.
		/// </summary>
		public static bool GetAid(string dbConnStr, out string aid, out string error)
		{
			error = string.Empty;
			aid = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT AID FROM ComputersOnLan WHERE ComputerName = @ComputerName", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@ComputerName", System.Data.SqlDbType.NVarChar).Value = Dns.GetHostName();
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Nije upisan WebServiceServer u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}

							// AID
							int colIndex = dbReader.GetOrdinal("AID");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							aid = dbReader.GetString(colIndex).Trim();
							if (aid == string.Empty)
							{
								error = "Greška:Nije upisan AID u tablici ComputersOnLan.";
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads EntityHzzoCode from Parameters with no filter, so the table is used as a settings
		/// table of one row. With several rows, whichever the server returns first wins. The value
		/// is trimmed and must be non-empty.
		/// </summary>
		public static bool GetHzzoPharmacyCode(string dbConnStr, out string hzzoPharmacyCode, out string error)
		{
			error = string.Empty;
			hzzoPharmacyCode = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT EntityHzzoCode FROM Parameters", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Ne postoji EntityHzzoCode u tablici Parameters.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							// EntityHzzoCode
							int colIndex = dbReader.GetOrdinal("EntityHzzoCode");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan EntityHzzoCode.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							hzzoPharmacyCode = dbReader.GetString(colIndex).Trim();
							if (hzzoPharmacyCode == string.Empty)
							{
								error = "Greška:Nije upisan EntityHzzoCode.";
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Looks up the trimmed HzzoUserCode for one MBO in Users. The message distinguishes a
		/// missing user row from a user whose code is NULL or blank, and both messages include the
		/// mbo text.
		/// </summary>
		public static bool GetHzzoUserCode(string dbConnStr, string mbo, out string hzzoUserCode, out string error)
		{
			error = string.Empty;
			hzzoUserCode = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT HzzoUserCode FROM Users where MBO = @Mbo", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@Mbo", System.Data.SqlDbType.NVarChar).Value = mbo ?? string.Empty;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Ne postoji HzzoUserCode za MBO: " + mbo;
								IntegrationComponent.log.Info(error);
								return false;
							}
							// HzzoUserCode
							int colIndex = dbReader.GetOrdinal("HzzoUserCode");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
								IntegrationComponent.log.Info(error);
								return false;
							}
							hzzoUserCode = dbReader.GetString(colIndex).Trim();
							if (hzzoUserCode == string.Empty)
							{
								error = "Greška:Nije upisan HzzoUserCode za MBO: " + mbo;
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

        /// <summary>
        /// Unlike its neighbours, this method has no error output. A missing row, NULL or blank
        /// name is logged at Info, and an exception is logged at Fatal. Every failure is signalled
        /// only by false, with userName left empty.
        /// </summary>
        public static bool GetUserName(string dbConnStr, string mbo, out string userName)
        {
            userName = string.Empty;
            try
            {
                using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
                {
                    dbConnection.Open();

                    using (SqlCommand dbCommand = new SqlCommand("SELECT UserName FROM Users where MBO = @Mbo", dbConnection))
                    {
                        dbCommand.CommandType = System.Data.CommandType.Text;
                        dbCommand.Parameters.Add("@Mbo", System.Data.SqlDbType.NVarChar).Value = mbo ?? string.Empty;
                        using (SqlDataReader dbReader = dbCommand.ExecuteReader())
                        {
                            if (!dbReader.Read())
                            {
                                IntegrationComponent.log.Info("Greška:Ne postoji UserName za MBO: " + mbo);
                                return false;
                            }
                            // UserName
                            int colIndex = dbReader.GetOrdinal("UserName");

                            if (dbReader.IsDBNull(colIndex))
                            {
                                IntegrationComponent.log.Info("Greška:Nije upisan UserName za MBO: " + mbo);
                                return false;
                            }
                            userName = dbReader.GetString(colIndex).Trim();
                            if (userName == string.Empty)
                            {
                                IntegrationComponent.log.Info("Greška:Nije upisan UserName za MBO: " + mbo);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            return true;
        }

		/// <summary>
		/// Reads the EPrescriptionCezihURL row of Parameter. The URL is only trimmed and checked
		/// for being non-empty; its form is not checked here.
		/// </summary>
		public static bool GetCezihURL(string dbConnStr, out string cezihUrl, out string error)
		{
			error = string.Empty;
			cezihUrl = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionCezihURL'", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Ne postoji EPrescriptionCezihURL u tablici Parameter.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							// EPrescriptionCezihURL
							int colIndex = dbReader.GetOrdinal("Value");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan EPrescriptionCezihURL.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							cezihUrl = dbReader.GetString(colIndex).Trim();
							if (cezihUrl == string.Empty)
							{
								error = "Greška:Nije upisan EPrescriptionCezihURL.";
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the EPrescriptionInsuranceHZZOURL row of Parameter. The error texts call the
		/// setting EHzzoWebServiceURL, so log searches for a failure must use that name, not the
		/// parameter key.
		/// </summary>
		public static bool GetHzzoWebServiceURL(string dbConnStr, out string hzzoWebServiceUrl, out string error)
		{
			error = string.Empty;
			hzzoWebServiceUrl = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionInsuranceHZZOURL'", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Ne postoji EHzzoWebServiceURL u tablici Parameter.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							// EPrescriptionInsuranceHZZOURL
							int colIndex = dbReader.GetOrdinal("Value");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan EHzzoWebServiceURL.";
								IntegrationComponent.log.Info(error);
								return false;
							}
							hzzoWebServiceUrl = dbReader.GetString(colIndex).Trim();
							if (hzzoWebServiceUrl == string.Empty)
							{
								error = "Greška:Nije upisan EHzzoWebServiceURL.";
								IntegrationComponent.log.Info(error);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the EPrescriptionInsuranceHZZO switch from Parameter and returns true only for the
		/// exact text "1". False has two meanings: the switch is off or absent, or the read failed.
		/// Only in the failure case is error non-empty, so a caller that needs the difference must
		/// test error.
		/// </summary>
		public static bool GetPatientPolicyStatusFromHzzoWebService(string dbConnStr, out string error)
		{
			error = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'EPrescriptionInsuranceHZZO'", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (dbReader.Read())
							{
								// EPrescriptionInsuranceHZZO
								int colIndex = dbReader.GetOrdinal("Value");
								if (!dbReader.IsDBNull(colIndex))
								{
									var s = dbReader.GetString(colIndex);
									if (s == "1")
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return false;
		}

		/// <summary>
		/// Reads the same G1LogXMLMessage switch that InitSqlParameters puts in logXml, but on its
		/// own connection and with the same two-way false as the switch reader above. Only a failed
		/// read sets error.
		/// </summary>
		public static bool GetLogXMLMessage(string dbConnStr, out string error)
		{
			error = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'G1LogXMLMessage'", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (dbReader.Read())
							{
								// G1LogXMLMessage
								int colIndex = dbReader.GetOrdinal("Value");
								if (!dbReader.IsDBNull(colIndex))
								{
									var s = dbReader.GetString(colIndex);
									if (s == "1")
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				error = "Greška:" + ex.ToString();
				return false;
			}
			return false;
		}

		/// <summary>
		/// Returns true only when the G1TimeLog row holds exactly "1". With no error output, a
		/// database failure and a disabled switch both come back as false; the failure is visible
		/// only in the Fatal log.
		/// </summary>
		public static bool GetG1TimeLog(string dbConnStr)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT Value FROM Parameter WHERE ParameterName = 'G1TimeLog'", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (dbReader.Read())
							{
								// G1TimeLog
								int colIndex = dbReader.GetOrdinal("Value");
								if (!dbReader.IsDBNull(colIndex))
								{
									var s = dbReader.GetString(colIndex);
									if (s == "1")
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				return false;
			}
			return false;
		}

		/// <summary>
		/// Writes one timing record through g1_TimeLog, but only while the G1TimeLog switch reads
		/// "1". The switch is read again on every call, so each logged call opens two connections
		/// and a change to the switch takes effect at once. False covers both disabled and failed.
		/// </summary>
		public static bool LogTime(string method, DateTime entryTime, DateTime exitTime, DateTime cezihStartTime, DateTime cezihEndTime)
		{
			try
			{
				// This uses the static IntegrationComponent._dbConnStr rather than a parameter, so
				// that field must be set before timing is logged.
				if (!GetG1TimeLog(IntegrationComponent._dbConnStr)) return false;

				using (SqlConnection dbConnection = new SqlConnection(IntegrationComponent._dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_TimeLog", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@method", System.Data.SqlDbType.NVarChar).Value = method;
						// All four times are sent as SqlDbType.DateTime, which rounds to roughly
						// three-millisecond steps. Values below that type's minimum, such as
						// default(DateTime) for an unused CEZIH time, are rejected and end in the
						// catch as false.
						dbCommand.Parameters.Add("@entryTime", System.Data.SqlDbType.DateTime).Value = entryTime;
						dbCommand.Parameters.Add("@exitTime", System.Data.SqlDbType.DateTime).Value = exitTime;
						dbCommand.Parameters.Add("@cezihStartTime", System.Data.SqlDbType.DateTime).Value = cezihStartTime;
						dbCommand.Parameters.Add("@cezihEndTime", System.Data.SqlDbType.DateTime).Value = cezihEndTime;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.Message, ex.InnerException);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the SendResultStatus of one G1Prescription row together with its ResultId. With
		/// no matching row, it logs at Fatal and returns 255, with resultId still at its initial
		/// value. There is no try/catch, so connection and read errors reach the caller. GetByte
		/// requires a tinyint column, and a NULL status throws.
		/// </summary>
		public static int GetResultStatus(string g1PrescriptionId, out Guid resultId)
		{
			resultId = Guid.Empty;
			int resultStatus = 255;
			using (SqlConnection dbConnection = new SqlConnection(IntegrationComponent._dbConnStr))
			{
				dbConnection.Open();

				// resultId is formatted into the text before the query runs, so ISNULL replaces a
				// NULL ResultId with that initial GUID and GetGuid below always has a value to
				// read.
				using (SqlCommand dbCommand = new SqlCommand("SELECT SendResultStatus, ISNULL(ResultId, '" + resultId + "') AS ResultId FROM G1Prescription WHERE G1PrescriptionId = @G1PrescriptionId", dbConnection))
				{
					dbCommand.CommandType = System.Data.CommandType.Text;
					// The id is compared as NVarChar text. A null id becomes an empty string,
					// which in practice finds no row and takes the 255 path.
					dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.NVarChar).Value = g1PrescriptionId ?? string.Empty;

					using (SqlDataReader dbReader = dbCommand.ExecuteReader())
					{
						if (dbReader.Read())
						{
							resultStatus = dbReader.GetByte(dbReader.GetOrdinal("SendResultStatus"));
							resultId = dbReader.GetGuid(dbReader.GetOrdinal("ResultId"));
						}
						else
						{
							IntegrationComponent.log.Fatal("Nije dohvaćen SendResultStatus za G1PrescriptionId: " + g1PrescriptionId);
						}
					}
				}
			}
			return resultStatus;
		}

		/// <summary>
		/// Same lookup as GetResultStatus for the report side: SendReportStatus and ReportId. It
		/// has the same 255 fallback, the same ISNULL substitution of the initial reportId, and no
		/// exception handling.
		/// </summary>
		public static int GetReportStatus(string g1PrescriptionId, out Guid reportId)
		{
			reportId = Guid.Empty;
			int reportStatus = 255;
			using (SqlConnection dbConnection = new SqlConnection(IntegrationComponent._dbConnStr))
			{
				dbConnection.Open();

				using (SqlCommand dbCommand = new SqlCommand("SELECT SendReportStatus, ISNULL(ReportId, '" + reportId + "') AS ReportId FROM G1Prescription WHERE G1PrescriptionId = @G1PrescriptionId", dbConnection))
				{
					dbCommand.CommandType = System.Data.CommandType.Text;
					dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.NVarChar).Value = g1PrescriptionId ?? string.Empty;

					using (SqlDataReader dbReader = dbCommand.ExecuteReader())
					{
						if (dbReader.Read())
						{
							reportStatus = dbReader.GetByte(dbReader.GetOrdinal("SendReportStatus"));
							reportId = dbReader.GetGuid(dbReader.GetOrdinal("ReportId"));
						}
						else
						{
							IntegrationComponent.log.Fatal("Nije dohvaćen SendReportStatus za G1PrescriptionId: " + g1PrescriptionId);
						}
					}
				}
			}
			return reportStatus;
		}

		/// <summary>
		/// Builds a message id by joining the Aid and ResultId of a G1PrescResult row. It returns
		/// an empty string when no row matches. A NULL Aid makes GetString throw, and nothing here
		/// catches it.
		/// </summary>
		public static string GetAidResultId(Guid resultId)
		{
			string aidMessageId = string.Empty;
			using (SqlConnection dbConnection = new SqlConnection(IntegrationComponent._dbConnStr))
			{
				dbConnection.Open();

				// The GUID goes into the SQL text in its default hyphenated form, and SQL Server
				// converts it for the comparison with ResultId.
				using (SqlCommand dbCommand = new SqlCommand("SELECT Aid, ResultId FROM G1PrescResult WHERE ResultId = '" + resultId.ToString() + "'", dbConnection))
				{
					dbCommand.CommandType = System.Data.CommandType.Text;
					using (SqlDataReader dbReader = dbCommand.ExecuteReader())
					{
						if (dbReader.Read())
						{
							var aid = dbReader.GetString(dbReader.GetOrdinal("Aid"));
							// Guid.ToString gives 36 lowercase characters with hyphens, so the
							// result is Aid followed directly by them. For example, Aid "AB" with
							// ResultId 12345678-90ab-cdef-1234-567890abcdef gives
							// "AB12345678-90ab-cdef-1234-567890abcdef", which is 38 characters.
							aidMessageId = aid + dbReader.GetGuid(dbReader.GetOrdinal("ResultId")).ToString();
						}
					}
				}
			}

			return aidMessageId;
		}

		/// <summary>
		/// Reads the pharmacy name, town and street from the first Parameters row. It checks them
		/// in that order and stops at the first one that is NULL or blank after Trim. Unlike the
		/// other settings readers, it writes nothing to the log; every failure, including exception
		/// text, reaches the caller only through error.
		/// </summary>
		public static bool GetPharmacyAddress(string dbConnStr,
										 out string entityName, out string entityTown, out string entityStreet,
										 out string error)
		{
			error = string.Empty;
			entityName = string.Empty;
			entityTown = string.Empty;
			entityStreet = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand3 = new SqlCommand("SELECT EntityName, EntityTown, EntityStreet FROM Parameters", dbConnection))
					{
						dbCommand3.CommandType = System.Data.CommandType.Text;
						using (SqlDataReader dbReader = dbCommand3.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								error = "Greška:Ne postoji EntityName, EntityTown ili EntityStreet u tablici Parameters.";
								return false;
							}
							// EntityName
							int colIndex = dbReader.GetOrdinal("EntityName");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan EntityName.";
								return false;
							}
							entityName = dbReader.GetString(colIndex).Trim();
							if (entityName == string.Empty)
							{
								error = "Greška:Nije upisan EntityName.";
								return false;
							}

							colIndex = dbReader.GetOrdinal("EntityTown");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan EntityTown.";
								return false;
							}
							entityTown = dbReader.GetString(colIndex).Trim();
							if (entityTown == string.Empty)
							{
								error = "Greška:Nije upisan EntityTown.";
								return false;
							}

							colIndex = dbReader.GetOrdinal("EntityStreet");

							if (dbReader.IsDBNull(colIndex))
							{
								error = "Greška:Nije upisan EntityStreet.";
								return false;
							}
							entityStreet = dbReader.GetString(colIndex).Trim();
							if (entityStreet == string.Empty)
							{
								error = "Greška:Nije upisan EntityStreet.";
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				error = "Greška:" + ex.ToString();
				return false;
			}
			return true;
		}


		/// <summary>
		/// Passes the result request straight to g1_LogPrescResultRequest. A null string argument
		/// leaves its parameter Value null, which ADO.NET sends as not supplied, so the procedure's
		/// own declaration decides what happens. The true return carries no information: failure
		/// arrives only as the rethrown exception.
		/// </summary>
		public static bool LogPrescResultRequest(string dbConnStr, Guid resultId, Guid g1PrescriptionGuid, string comment, string answer,
												 string aid, string mbo)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescResultRequest", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@ResultId", System.Data.SqlDbType.UniqueIdentifier).Value = resultId;
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
						dbCommand.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar).Value = comment;
						dbCommand.Parameters.Add("@Answer", System.Data.SqlDbType.NVarChar).Value = answer;
						dbCommand.Parameters.Add("@Aid", System.Data.SqlDbType.NVarChar).Value = aid;
						dbCommand.Parameters.Add("@Mbo", System.Data.SqlDbType.NVarChar).Value = mbo;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Maps a message id back to the prescription and its amounts through
		/// g1_GetPrescriptionByResultMessageId. If no row comes back, it still returns true with
		/// every output at the initial value set above, so callers must check g1PrescriptionId
		/// themselves. Exceptions are rethrown.
		/// </summary>
		public static bool GetPrescriptionByResultMessageId(string dbConnStr, string messageId,
														 out Guid g1PrescriptionId, out string prescType, out string comment, out double hzzoPrice,
                                                         out double addPayment, out double hzzoPointAmount, out double hzzoDebit)
		{
			g1PrescriptionId = new Guid();
			prescType = string.Empty;
			comment = string.Empty;
			hzzoPrice = 0;
			addPayment = 0;
			hzzoPointAmount = 0;
			hzzoDebit = 0;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_GetPrescriptionByResultMessageId", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (dbReader.Read())
							{
								int colIndex = 0;
								colIndex = dbReader.GetOrdinal("G1PrescriptionId");
								if (!dbReader.IsDBNull(colIndex))
								{
									g1PrescriptionId = dbReader.GetGuid(colIndex);
								}
								colIndex = dbReader.GetOrdinal("PrescType");
								// PrescType is the only column read without an IsDBNull check, so
								// a NULL there throws and is rethrown. Every other column falls
								// back to its initial value.
								prescType = dbReader.GetString(colIndex);
								colIndex = dbReader.GetOrdinal("Note");
								if (!dbReader.IsDBNull(colIndex))
								{
									comment = dbReader.GetString(colIndex);
								}
								colIndex = dbReader.GetOrdinal("HzzoPrice");
								if (!dbReader.IsDBNull(colIndex))
								{
									hzzoPrice = dbReader.GetDouble(colIndex);
								}
								colIndex = dbReader.GetOrdinal("AddPayment");
								if (!dbReader.IsDBNull(colIndex))
								{
									addPayment = dbReader.GetSqlMoney(colIndex).ToDouble();
                                }
                                colIndex = dbReader.GetOrdinal("HzzoPointAmount");
                                if (!dbReader.IsDBNull(colIndex))
                                {
                                    hzzoPointAmount = dbReader.GetDouble(colIndex);
                                }
                                colIndex = dbReader.GetOrdinal("HzzoDebit");
                                if (!dbReader.IsDBNull(colIndex))
                                {
                                    hzzoDebit = dbReader.GetDouble(colIndex);
                                }
                            }
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}


		public static bool LogPrescResultResponse(string dbConnStr,
												  com.calvalin.healthcare.IEndSendRequest result,
												  int resultStatus)
		{
			try
			{
				string responseIdWrap = string.Empty;
				string text = string.Empty;

				if (result.ResponseId != null)
				{
					responseIdWrap = result.ResponseId;
				}
				if (result.Text != null)
				{
					text = result.Text.ToString();
				}

				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescResultResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = result.RequestId;
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = result.AckCode.ToString();
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
						dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = responseIdWrap;
						dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = text;
						dbCommand.Parameters.Add("@ResultStatus", System.Data.SqlDbType.Int).Value = resultStatus;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Records a report request under a reportId the caller generates. The same reportId must
		/// later be passed to LogPrescReportMessageId so the procedures can tie the message id to
		/// it. Exceptions are rethrown.
		/// </summary>
		public static bool LogPrescReportRequest(string dbConnStr, Guid reportId, Guid g1PrescriptionGuid, string comment, string mbo)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescReportRequest", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@ReportId", System.Data.SqlDbType.UniqueIdentifier).Value = reportId;
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
						dbCommand.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar).Value = comment;
						dbCommand.Parameters.Add("@Mbo", System.Data.SqlDbType.NVarChar).Value = mbo;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Takes the same reportId as LogPrescReportRequest, together with the message id sent out.
		/// The method itself only passes both to g1_LogPrescReportMessageId; any matching is done
		/// by the procedure.
		/// </summary>
		public static bool LogPrescReportMessageId(string dbConnStr, Guid reportId, string messageId)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescReportMessageId", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@ReportId", System.Data.SqlDbType.UniqueIdentifier).Value = reportId;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Report-side version of LogPrescResultResponse. It applies the same empty-string defaults
		/// for ResponseId and Text, and also sends xmlError and the caller's reportStatus. A null
		/// xmlError is not replaced and reaches the procedure as not supplied.
		/// </summary>
		public static bool LogPrescReportResponse(string dbConnStr,
												  com.calvalin.healthcare.IPrescriptionHRV_HIReportResult result,
												  string xmlError,
												  int reportStatus)
		{
			try
			{
				string responseIdWrap = "";
				string text = "";

				if (result.ResponseId != null)
				{
					responseIdWrap = result.ResponseId;
				}
				if (result.Text != null)
				{
					text = result.Text.ToString();
				}

				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescReportResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = result.RequestId;
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = result.AckCode.ToString();
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
						dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = responseIdWrap;
						dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = text;
						dbCommand.Parameters.Add("@XmlError", System.Data.SqlDbType.NVarChar).Value = xmlError;
						dbCommand.Parameters.Add("@ReportStatus", System.Data.SqlDbType.Int).Value = reportStatus;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Records a cancellation under a caller-generated cancelId for one prescription. docType
		/// is passed as an int and is not checked here, unlike in GetPrescRRByG1PrescriptionId.
		/// </summary>
		public static bool LogPrescCancelRequest(string dbConnStr, Guid cancelId, Guid g1PrescriptionGuid, int docType)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescCancelRequest", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@CancelId", System.Data.SqlDbType.UniqueIdentifier).Value = cancelId;
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
						dbCommand.Parameters.Add("@DocType", System.Data.SqlDbType.Int).Value = docType;
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Attaches the outgoing message id to the cancelId passed earlier to
		/// LogPrescCancelRequest. Exceptions are rethrown.
		/// </summary>
		public static bool LogPrescCancelMessageId(string dbConnStr, Guid cancelId, string messageId)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescCancelMessageId", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@CancelId", System.Data.SqlDbType.UniqueIdentifier).Value = cancelId;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Stores the response to a cancellation. It follows the LogPrescReportResponse pattern
		/// with the same null-to-empty handling but has no status parameter; the message id passed
		/// is result.RequestId.
		/// </summary>
		public static bool LogPrescCancelResponse(string dbConnStr,
									com.calvalin.healthcare.IStornoMessageResult result,
									string xmlError)
		{
			try
			{
				string responseIdWrap = string.Empty;
				string text = string.Empty;

				if (result.ResponseId != null)
				{
					responseIdWrap = result.ResponseId;
				}
				if (result.Text != null)
				{
					text = result.Text.ToString();
				}

				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescCancelResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = result.RequestId;
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = result.AckCode.ToString();
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
						dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = responseIdWrap;
						dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = text;
						dbCommand.Parameters.Add("@XmlError", System.Data.SqlDbType.NVarChar).Value = xmlError;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Finds the message id of the earlier result or report for a prescription, so it can be
		/// referenced when cancelling. docType 0 selects g1_GetPrescResultByG1PrescriptionId, and 1
		/// selects g1_GetPrescReportByG1PrescriptionId.
		/// </summary>
		public static bool GetPrescRRByG1PrescriptionId(string dbConnStr, Guid g1PrescriptionGuid, int docType, out string messageId)
		{
			messageId = string.Empty;
			try
			{
				string spName;
				if (docType == 0)
				{
					spName = "g1_GetPrescResultByG1PrescriptionId";
				}
				else if (docType == 1)
				{
					spName = "g1_GetPrescReportByG1PrescriptionId";
				}
				else
				{
					// Any other docType, for example 2, throws before a connection is opened.
					// Because it is thrown inside the try, it passes through the catch and reaches
					// the caller like a database error.
					throw new Exception("Greška:Neispravan parametar 'DocType' = " + docType.ToString());
				}
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand(spName, dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								// Instead of returning false, a missing row throws. A NULL
								// MessageId makes GetString throw as well, so a true return always
								// comes with a real message id.
								throw new Exception("Greška:Ne postoje podaci za storno.");
							}
							messageId = dbReader.GetString(dbReader.GetOrdinal("MessageId"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Returns the Mbo stored with a prescription's result row, using the same procedure as
		/// GetPrescRRByG1PrescriptionId with docType 0. No row throws with the prescription id in
		/// the message.
		/// </summary>
		public static bool GetPrescResultByG1PrescriptionId(string dbConnStr, Guid g1PrescriptionId,
															out string mbo)
		{
			mbo = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_GetPrescResultByG1PrescriptionId", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								throw new Exception("Greška:Ne postoje podaci o vlasniku resulta. G1PrescriptionId:" + g1PrescriptionId.ToString());
							}
							mbo = dbReader.GetString(dbReader.GetOrdinal("Mbo"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Report counterpart of GetPrescResultByG1PrescriptionId. It reads Mbo from
		/// g1_GetPrescReportByG1PrescriptionId and throws when no report row exists.
		/// </summary>
		public static bool GetPrescReportByG1PrescriptionId(string dbConnStr, Guid g1PrescriptionId,
															out string mbo)
		{
			mbo = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_GetPrescReportByG1PrescriptionId", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								throw new Exception("Greška:Ne postoje podaci o vlasniku reporta. G1PrescriptionId:" + g1PrescriptionId.ToString());
							}
							mbo = dbReader.GetString(dbReader.GetOrdinal("Mbo"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Logs a policy-status request and then sets ResponseStatus to 0 for the patient. From
		/// then on, IsVerificationDateToday reports false until SaveInsuranceStatus sets it back to
		/// 1. The two commands share a connection but not a transaction, so if the UPDATE fails,
		/// the logged request stays and the exception still reaches the caller.
		/// </summary>
		public static bool LogPatientPolicyStatusRequest(string dbConnStr,
												 Guid policyStatusId, string messageId, string patientCode)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientPolicyStatusRequest", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();

						dbCommand.Parameters.Add("@PolicyStatusId", System.Data.SqlDbType.UniqueIdentifier).Value = policyStatusId;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId;
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode;

						dbCommand.ExecuteNonQuery();
					}
					// Nullira G1PatientInsuranceDetails.ResponseStatus zbog provjere datuma verifikacije osiguranja
					using (SqlCommand dbCommand = new SqlCommand("UPDATE G1PatientInsuranceDetails SET ResponseStatus = 0 WHERE PatientCode = @PatientCode", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
						dbCommand.ExecuteNonQuery();
					}
				}

			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Returns true only when the patient's insurance row was verified today and has
		/// ResponseStatus 1. A missing row returns false. A NULL VerificationDate or ResponseStatus
		/// makes the typed getters throw, and that exception is rethrown.
		/// </summary>
		public static bool IsVerificationDateToday(string dbConnStr, string patientCode)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("SELECT * FROM G1PatientInsuranceDetails WHERE PatientCode = @PatientCode", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (dbReader.Read())
							{
								var verificationDate = dbReader.GetDateTime(dbReader.GetOrdinal("VerificationDate"));
								// Both dates are turned into yyyyMMdd text, so only the calendar
								// day is compared: a row verified at any time today matches. Today
								// comes from the local clock, DateTime.Now.
								var todayDate = DateTime.Now.ToString("yyyyMMdd");
								var vDate = verificationDate.ToString("yyyyMMdd");
								// ResponseStatus is read with GetByte and must be exactly 1: the
								// value SaveInsuranceStatus writes and
								// LogPatientPolicyStatusRequest resets to 0.
								var respStatus = dbReader.GetByte(dbReader.GetOrdinal("ResponseStatus"));
								if (todayDate == vDate && respStatus == 1)
								{
									return true;
								}
                                dbReader.Dispose();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return false;
		}

		/// <summary>
		/// For a response message id, returns the PolicyStatusId and PatientCode of one matching
		/// G1PatientPolicyStatus row, plus how many rows share that message id. No matching row
		/// throws.
		/// </summary>
		public static bool GetPolicyStatusIdAndPatientCode(string dbConnStr, string messageId, out Guid policyStatusId, out int count, out string patientCode)
		{
			policyStatusId = Guid.Empty;
			patientCode = string.Empty;
			count = 0;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					string query = string.Empty;
					// The outer query takes the row with the smallest RemainingResponses, and the
					// subquery counts all rows with the same MessageId. For example, three rows
					// with RemainingResponses 2, 1 and 0 return the row holding 0, with Count 3.
					// On ties, which row is picked is not fixed.
					query += "SELECT TOP 1 PatientCode, PolicyStatusId, \n";
					query += "(SELECT COUNT(*) FROM G1PatientPolicyStatus \n";
					query += "WHERE MessageId = @MessageId) AS [Count] \n";
					query += "FROM G1PatientPolicyStatus \n";
					query += "WHERE MessageId = @MessageId \n";
					query += "ORDER BY RemainingResponses \n";

					using (SqlCommand dbCommand = new SqlCommand(query, dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId ?? string.Empty;
						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								throw new Exception("No record found: " + messageId + "; " + patientCode);
							}
							policyStatusId = dbReader.GetGuid(dbReader.GetOrdinal("PolicyStatusId"));
							count = dbReader.GetInt32(dbReader.GetOrdinal("Count"));
							patientCode = dbReader.GetString(dbReader.GetOrdinal("PatientCode"));
                            dbReader.Dispose();
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Logs one response to a policy-status query against the PolicyStatusId found for it. The
		/// result's codes are stored as their ToString text, and the caller's remaining and total
		/// response counts are passed along.
		/// </summary>
		public static bool LogPatientPolicyStatusResponse(string dbConnStr,
												 Guid policyStatusId, 
                                                 com.calvalin.healthcare.IHealthInsuranceResult result, 
                                                 int remainingResponses, 
                                                 int totalResponses)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientPolicyStatusResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@PolicyStatusId", System.Data.SqlDbType.UniqueIdentifier).Value = policyStatusId;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = result.RequestId;
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = result.AckCode.ToString();
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
						dbCommand.Parameters.Add("@QueryResponseCode", System.Data.SqlDbType.NVarChar).Value = result.QueryResponseCode.ToString();
						// The counts are sent as NVarChar text, so 2 becomes "2". ResultPayload is
						// always empty here.
						dbCommand.Parameters.Add("@RemainingResponses", System.Data.SqlDbType.NVarChar).Value = remainingResponses.ToString();
						dbCommand.Parameters.Add("@TotalResponses", System.Data.SqlDbType.NVarChar).Value = totalResponses.ToString();
						dbCommand.Parameters.Add("@ResultPayload", System.Data.SqlDbType.NVarChar).Value = string.Empty;
						// @ResponseIdWrap and @Text are each added in exactly one branch, so the
						// procedure always receives them, as empty strings when the result has
						// none. Text is assigned directly, not through ToString.
						if (result.ResponseId != null)
						{
							dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = result.ResponseId;
						}
						else
						{
							dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = "";
						}
						if (result.Text != null)
						{
							dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = result.Text;
						}
						else
						{
							dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = "";
						}
						dbCommand.ExecuteNonQuery();
					}
				}

			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		public static bool LogPatientPolicyStatusResponse(string dbConnStr,
												 Guid policyStatusId, string messageId, string error)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientPolicyStatusResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();

						dbCommand.Parameters.Add("@PolicyStatusId", System.Data.SqlDbType.UniqueIdentifier).Value = policyStatusId;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId;
						// Default
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = "Accepted";
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = "NotAvailable";
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = "NotAvailable";
						dbCommand.Parameters.Add("@QueryResponseCode", System.Data.SqlDbType.NVarChar).Value = "OK";
						dbCommand.Parameters.Add("@RemainingResponses", System.Data.SqlDbType.NVarChar).Value = "0";
						dbCommand.Parameters.Add("@TotalResponses", System.Data.SqlDbType.NVarChar).Value = "1";
						dbCommand.Parameters.Add("@ResultPayload", System.Data.SqlDbType.NVarChar).Value = string.Empty;
						dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = "";
						dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = error;
						dbCommand.ExecuteNonQuery();
					}
				}

			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Marks the patient's insurance as confirmed. First it tries an UPDATE to ResponseStatus
		/// 1; only when no row was changed does it INSERT a new row with status 1.
		/// </summary>
		public static bool SaveInsuranceStatus(string dbConnStr, string patientCode)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand = new SqlCommand("UPDATE G1PatientInsuranceDetails SET ResponseStatus = 1 WHERE PatientCode = @PatientCode", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
						int rows = dbCommand.ExecuteNonQuery();
						if (rows < 1)
						{
							DateTime dt = new DateTime(1900, 1, 1);
							// The inserted row gets a fixed VerificationDate built in code, as
							// yyyyMMdd text. That date can never equal today, so
							// IsVerificationDateToday stays false for a newly inserted patient
							// until a later call writes a current VerificationDate.
							using (SqlCommand dbCommand2 = new SqlCommand("INSERT INTO G1PatientInsuranceDetails (PatientCode, ResponseStatus, VerificationDate) VALUES (@PatientCode, 1, '" + dt.ToString("yyyyMMdd") + "')", dbConnection))
							{
								dbCommand2.CommandType = System.Data.CommandType.Text;
								dbCommand2.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode ?? string.Empty;
								dbCommand2.ExecuteNonQuery();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Stores the basic insurance details from a response document through
		/// g1_LogPatientInsuranceDetailsBasic. Every tag listed below must be present: a missing
		/// one leaves Item(0) null, reading InnerText throws, and the exception is rethrown before
		/// ExecuteNonQuery.
		/// </summary>
		public static bool SaveHealthInsurance(string dbConnStr, string patientCode, XmlDocument xmlResult)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsBasic", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode;

						XmlNodeList nodes = null;
						// GetElementsByTagName searches the whole document, and Item(0) takes the
						// first match in document order. If a tag such as BrojPolice also appears
						// elsewhere in the document, the earliest occurrence is the one stored.
						nodes = xmlResult.GetElementsByTagName("OsiguravateljITipPolice");
						dbCommand.Parameters.Add("@InsuranceCompanyInsType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlResult.GetElementsByTagName("BrojPolice");
						dbCommand.Parameters.Add("@InsuranceNo", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlResult.GetElementsByTagName("TipPoliceOsiguranja");
						dbCommand.Parameters.Add("@InsuranceType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlResult.GetElementsByTagName("StatusPolice");
						dbCommand.Parameters.Add("@InsuranceStatus", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						// VerificationDate is built from today's local date as yyyyMMdd text, so
						// only the day reaches GlobalFunctions.ConvertToDate. The two insurance
						// dates come from the Od and Do tags instead.
						dbCommand.Parameters.Add("@VerificationDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						nodes = xmlResult.GetElementsByTagName("Od");
						dbCommand.Parameters.Add("@StartInsuranceDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(nodes.Item(0).InnerText);
						nodes = xmlResult.GetElementsByTagName("Do");
						dbCommand.Parameters.Add("@EndInsuranceDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(nodes.Item(0).InnerText);
						nodes = xmlResult.GetElementsByTagName("Osiguravatelj");
						dbCommand.Parameters.Add("@InsuranceCompany", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Stores basic insurance details without a response document. The insurer and company are
		/// fixed to "HZZO" and the type to "Osnovno". Verification, start and end dates are all
		/// today's date, and only insuranceNo and status come from the caller.
		/// </summary>
		public static bool SaveHealthInsurance(string dbConnStr, string patientCode, string insuranceNo, string status)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();
					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsBasic", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode;

						dbCommand.Parameters.Add("@InsuranceCompanyInsType", System.Data.SqlDbType.NVarChar).Value = "HZZO";
						dbCommand.Parameters.Add("@InsuranceNo", System.Data.SqlDbType.NVarChar).Value = insuranceNo;
						dbCommand.Parameters.Add("@InsuranceType", System.Data.SqlDbType.NVarChar).Value = "Osnovno";
						dbCommand.Parameters.Add("@InsuranceStatus", System.Data.SqlDbType.NVarChar).Value = status;
						dbCommand.Parameters.Add("@VerificationDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						dbCommand.Parameters.Add("@StartInsuranceDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd")); ;
						dbCommand.Parameters.Add("@EndInsuranceDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						dbCommand.Parameters.Add("@InsuranceCompany", System.Data.SqlDbType.NVarChar).Value = "HZZO";

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Supplementary-insurance counterpart of the string overload of SaveHealthInsurance. It
		/// uses g1_LogPatientInsuranceDetailsAddIns with type "Dopunsko", fixed "HZZO" values and
		/// today's date for all three dates.
		/// </summary>
		public static bool SaveHealthAddIns(string dbConnStr, string patientCode, string addInsNo, string status)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsAddIns", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode;

						dbCommand.Parameters.Add("@AddInsCompanyInsType", System.Data.SqlDbType.NVarChar).Value = "HZZO";
						dbCommand.Parameters.Add("@AddInsNo", System.Data.SqlDbType.NVarChar).Value = addInsNo;
						dbCommand.Parameters.Add("@AddInsType", System.Data.SqlDbType.NVarChar).Value = "Dopunsko";
						dbCommand.Parameters.Add("@AddInsStatus", System.Data.SqlDbType.NVarChar).Value = status;
						dbCommand.Parameters.Add("@VerificationDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						dbCommand.Parameters.Add("@StartAddInsDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						dbCommand.Parameters.Add("@EndAddInsDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						dbCommand.Parameters.Add("@InsuranceCompany", System.Data.SqlDbType.NVarChar).Value = "HZZO";

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Reads the same tags as the XML overload of SaveHealthInsurance but sends them as the
		/// AddIns parameters. It therefore needs all the same tags present, and takes the first
		/// match of each anywhere in the document.
		/// </summary>
		public static bool SaveHealthAddIns(string dbConnStr, string patientCode, XmlDocument xmlResult)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPatientInsuranceDetailsAddIns", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode;

						XmlNodeList nodes = null;
						nodes = xmlResult.GetElementsByTagName("OsiguravateljITipPolice");
						dbCommand.Parameters.Add("@AddInsCompanyInsType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlResult.GetElementsByTagName("BrojPolice");
						dbCommand.Parameters.Add("@AddInsNo", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlResult.GetElementsByTagName("TipPoliceOsiguranja");
						dbCommand.Parameters.Add("@AddInsType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlResult.GetElementsByTagName("StatusPolice");
						dbCommand.Parameters.Add("@AddInsStatus", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						dbCommand.Parameters.Add("@VerificationDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(DateTime.Now.ToString("yyyyMMdd"));
						nodes = xmlResult.GetElementsByTagName("Od");
						dbCommand.Parameters.Add("@StartAddInsDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(nodes.Item(0).InnerText);
						nodes = xmlResult.GetElementsByTagName("Do");
						dbCommand.Parameters.Add("@EndAddInsDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDate(nodes.Item(0).InnerText);
						nodes = xmlResult.GetElementsByTagName("Osiguravatelj");
						dbCommand.Parameters.Add("@InsuranceCompany", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Logs an outgoing prescription retrieval under a caller-generated requestGuid.
		/// RequestType is sent as the single character 'P', together with the cash register number
		/// and the patient code and its type.
		/// </summary>
		public static bool SaveSendRetrievePrescriptionHRV(string dbConnStr, Guid requestGuid, int cashRegister, string patientCode, int patientCodeType)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogRequestByPatientRequest", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();

						dbCommand.Parameters.Add("@CashRegister", System.Data.SqlDbType.Int).Value = cashRegister;
						dbCommand.Parameters.Add("@RequestId", System.Data.SqlDbType.UniqueIdentifier).Value = requestGuid;
						dbCommand.Parameters.Add("@RequestType", System.Data.SqlDbType.NChar).Value = 'P';
						dbCommand.Parameters.Add("@PatientCodeType", System.Data.SqlDbType.Int).Value = patientCodeType;
						dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = patientCode;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		public static bool SaveResultSendRetrievePrescriptionHRV(string dbConnStr, Guid requestGuid, com.calvalin.healthcare.IRetrievePrescriptionHRVRequestResult result)
		{
			try
			{
				string recipientFirstName = "";
				string recipientID = "";
				string recipientLastName = "";
				string recipientMedicalInstitutionId = "";
				string requestIdWrap = "";
				string responseIdWrap = "";
				string responseSendingTime = "";
				string resultPayload = "";
				string text = "";

				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogRequestByPatientResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();

						if (result.RecipientFirstName != null)
						{
							recipientFirstName = result.RecipientFirstName.ToString();
						}
						if (result.RecipientID != null)
						{
							recipientID = result.RecipientID.ToString();
						}
						if (result.RecipientLastName != null)
						{
							recipientLastName = result.RecipientLastName.ToString();
						}
						if (result.RecipientMedicalInstitutionId != null)
						{
							recipientMedicalInstitutionId = result.RecipientMedicalInstitutionId.ToString();
						}
						if (result.RequestId != null)
						{
							requestIdWrap = result.RequestId.ToString();
						}
						if (result.ResponseId != null)
						{
							responseIdWrap = result.ResponseId.ToString();
						}
						if (result.ResponseSendingTime != null)
						{
							responseSendingTime = result.ResponseSendingTime.ToString();
						}
						if (result.ResultPayload != null)
						{
							resultPayload = result.ResultPayload;
						}
						if (result.Text != null)
						{
							text = result.Text.ToString();
						}

						dbCommand.Parameters.Add("@RequestId", System.Data.SqlDbType.UniqueIdentifier).Value = requestGuid;
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = result.AckCode.ToString();
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
						dbCommand.Parameters.Add("@PharmacistFirstName", System.Data.SqlDbType.NVarChar).Value = recipientFirstName;
						dbCommand.Parameters.Add("@PharmacistCode", System.Data.SqlDbType.NVarChar).Value = recipientID;
						dbCommand.Parameters.Add("@PharmacistLastName", System.Data.SqlDbType.NVarChar).Value = recipientLastName;
						dbCommand.Parameters.Add("@PharmacistFirmCode", System.Data.SqlDbType.NVarChar).Value = recipientMedicalInstitutionId;
						dbCommand.Parameters.Add("@RequestIdWrap", System.Data.SqlDbType.NVarChar).Value = requestIdWrap;
						dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = responseIdWrap;
						dbCommand.Parameters.Add("@ResponseSendingTime", System.Data.SqlDbType.NVarChar).Value = responseSendingTime;
						dbCommand.Parameters.Add("@ResultPayload", System.Data.SqlDbType.NVarChar).Value = string.Empty;
						dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = text;

						// The payload is parsed and logged before ExecuteNonQuery. A payload that
						// is not well-formed XML makes LoadXml throw, so that response row is not
						// written and the exception reaches the caller.
						if (resultPayload != string.Empty)
						{
							XmlDocument xmlResultPayload = new XmlDocument();
							xmlResultPayload.LoadXml(resultPayload);
							// One file per request, named from its GUID, for example
							// RetrieveResponse_ followed by the 36-character GUID and .xml.
							string fileName = "RetrieveResponse_" + requestGuid.ToString() + ".xml";
							LogXml.Log(xmlResultPayload, fileName);
						}


						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Logs a takeover request linking a caller-generated takeoverId to a prescription. A row
		/// count of 0 from the procedure is logged at Fatal with both ids and then thrown.
		/// </summary>
		public static bool SaveSendTakeoverPrescriptionHRV(string dbConnStr, Guid takeoverId, Guid g1PrescriptionGuid)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescTakeoverRequest", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@TakeoverId", System.Data.SqlDbType.UniqueIdentifier).Value = takeoverId;
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
						int rows = dbCommand.ExecuteNonQuery();
						// Only an exact 0 counts as not written. When a procedure suppresses row
						// counts, ExecuteNonQuery returns -1, and this check passes.
						if (rows == 0)
						{
							IntegrationComponent.log.Fatal("Nije upisan TakeoverId, G1PrescriptionId u tablicu G1PrescTakeover.");
							IntegrationComponent.log.Fatal("TakeoverId: " + takeoverId.ToString());
							IntegrationComponent.log.Fatal("G1PrescriptionId: " + g1PrescriptionGuid.ToString());
							throw new Exception("Nije upisan TakeoverId, G1PrescriptionId u tablicu G1PrescTakeover.");
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		public static bool SaveResultSendTakeoverPrescriptionHRV(string dbConnStr, Guid takeoverId, com.calvalin.healthcare.ITakeoverPrescriptionHRVResult result, string resultPayload, string errorDescription)
		{
			string recipientFirstName = string.Empty;
			string recipientID = string.Empty;
			string recipientLastName = string.Empty;
			string recipientMedicalInstitutionId = string.Empty;
			string requestIdWrap = string.Empty;
			string responseIdWrap = string.Empty;
			string responseSendingTime = string.Empty;
			string text = string.Empty;
			try
			{
				if (result.RecipientFirstName != null)
				{
					recipientFirstName = result.RecipientFirstName;
				}
				if (result.RecipientID != null)
				{
					recipientID = result.RecipientID;
				}
				if (result.RecipientLastName != null)
				{
					recipientLastName = result.RecipientLastName;
				}
				if (result.RecipientMedicalInstitutionId != null)
				{
					recipientMedicalInstitutionId = result.RecipientMedicalInstitutionId;
				}
				if (result.RequestId != null)
				{
					requestIdWrap = result.RequestId;
				}
				if (result.ResponseId != null)
				{
					responseIdWrap = result.ResponseId;
				}
				if (result.ResponseSendingTime != null)
				{
					responseSendingTime = result.ResponseSendingTime;
				}
				if (result.Text != null)
				{
					text = result.Text.ToString();
				}

				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescTakeoverResponse", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@TakeoverId", System.Data.SqlDbType.UniqueIdentifier).Value = takeoverId;
						dbCommand.Parameters.Add("@AckCode", System.Data.SqlDbType.NVarChar).Value = result.AckCode.ToString();
						dbCommand.Parameters.Add("@MessageTypeCode", System.Data.SqlDbType.NVarChar).Value = result.MessageTypeCode.ToString();
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = result.ReasonCode.ToString();
						dbCommand.Parameters.Add("@PharmacistFirstName", System.Data.SqlDbType.NVarChar).Value = recipientFirstName;
						dbCommand.Parameters.Add("@PharmacistCode", System.Data.SqlDbType.NVarChar).Value = recipientID;
						dbCommand.Parameters.Add("@PharmacistLastName", System.Data.SqlDbType.NVarChar).Value = recipientLastName;
						dbCommand.Parameters.Add("@PharmacistFirmCode", System.Data.SqlDbType.NVarChar).Value = recipientMedicalInstitutionId;
						dbCommand.Parameters.Add("@RequestIdWrap", System.Data.SqlDbType.NVarChar).Value = requestIdWrap;
						dbCommand.Parameters.Add("@ResponseIdWrap", System.Data.SqlDbType.NVarChar).Value = responseIdWrap;
						dbCommand.Parameters.Add("@ResponseSendingTime", System.Data.SqlDbType.NVarChar).Value = responseSendingTime;
						dbCommand.Parameters.Add("@ResultPayload", System.Data.SqlDbType.NVarChar).Value = string.Empty;
						dbCommand.Parameters.Add("@ErrorDescription", System.Data.SqlDbType.NVarChar).Value = errorDescription;
						dbCommand.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar).Value = text;
						
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Marks a prescription's takeover as successful by sending TakeOverStatus 1 to
		/// g1_LogPrescTakeoverSuccess. Unlike the neighbouring log methods, a failure is only
		/// logged at Fatal and returned as false.
		/// </summary>
		public static bool SaveTakeoverPrescriptionHRVStatus(string dbConnStr, Guid g1PrescriptionGuid)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescTakeoverSuccess", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;
						dbCommand.Parameters.Add("@TakeOverStatus", System.Data.SqlDbType.Int).Value = 1;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Records a rejected takeover without a result object. It writes the Reject code, the
		/// reason and the error text onto the G1PrescTakeover row of that takeoverId. If no row has
		/// that id, nothing changes and true is still returned. Exceptions are logged and turned
		/// into false.
		/// </summary>
		public static bool SaveResultSendTakeoverPrescriptionHRV(string dbConnStr, Guid takeoverId, string reasonCode, string errorDescription)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					// The Reject code and the takeoverId are formatted into the SQL text, while
					// reasonCode and errorDescription go in as parameters, with null replaced by
					// an empty string.
					using (SqlCommand dbCommand = new SqlCommand("UPDATE G1PrescTakeover SET AckCode = '" + AckTypeCode.Reject.ToString() + "', ReasonCode = @ReasonCode, ErrorDescription = @ErrorDescription WHERE TakeoverId = '" + takeoverId.ToString() + "'", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.Text;
						dbCommand.Parameters.Add("@ReasonCode", System.Data.SqlDbType.NVarChar).Value = reasonCode ?? string.Empty;
						dbCommand.Parameters.Add("@ErrorDescription", System.Data.SqlDbType.NVarChar).Value = errorDescription ?? string.Empty;
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				IntegrationComponent.log.Fatal(ex.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the CEZIH prescription code of a stored prescription. It throws for each of
		/// three cases, each with its own message: no row, a NULL code, or an empty code. A true
		/// return therefore always comes with a non-empty code.
		/// </summary>
		public static bool GetG1PrescriptionCode(string dbConnStr, Guid g1PrescriptionId,
													out string prescriptionCode)
		{
			prescriptionCode = string.Empty;

			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_GetG1Prescription", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								throw new Exception("Greška:Ne postoji recept za preuzimanje.");
							}
							int colIndex = dbReader.GetOrdinal("PrescriptionCode");
							if (dbReader.IsDBNull(colIndex))
							{
								throw new Exception("Greška:Ne postoji jedinstvena oznaka recepta sa sustava CEZIH.");
							}
							prescriptionCode = dbReader.GetString(dbReader.GetOrdinal("PrescriptionCode"));
							if (prescriptionCode == string.Empty)
							{
								throw new Exception("Greška: 'prescriptionCode' je prazan (string.Empty).");
							}

						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Stores the message id sent for a result together with the resultId and the prescription
		/// code. Exceptions are rethrown, and otherwise it returns true.
		/// </summary>
		public static bool LogPrescResultMessageId(string dbConnStr, Guid resultId, string prescriptionCode, string messageId)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescResultMessageId", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@ResultId", System.Data.SqlDbType.UniqueIdentifier).Value = resultId;
						dbCommand.Parameters.Add("@PrescriptionCode", System.Data.SqlDbType.NVarChar).Value = prescriptionCode;
						dbCommand.Parameters.Add("@MessageId", System.Data.SqlDbType.NVarChar).Value = messageId;

						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Reads the prescription fields needed to send a result. All five columns are read with
		/// GetString and no NULL checks, so any NULL among them throws and is rethrown. A missing
		/// row throws with the prescription id in the message.
		/// </summary>
		public static bool GetG1Prescription(string dbConnStr, Guid resultId, Guid g1PrescriptionId,
													out string prescriptionCode, out string serialNo, out string drugType, out string application, out string unit)
		{
			prescriptionCode = string.Empty;
			serialNo = string.Empty;
			drugType = string.Empty;
			application = string.Empty;
			unit = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_GetG1Prescription", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionId;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								throw new Exception("Greška:Ne postoji recept za slanje odgovora. G1PrescriptionId = '" + g1PrescriptionId.ToString() + "'");
							}
							prescriptionCode = dbReader.GetString(dbReader.GetOrdinal("PrescriptionCode"));
							serialNo = dbReader.GetString(dbReader.GetOrdinal("SerialNo"));
							drugType = dbReader.GetString(dbReader.GetOrdinal("DrugType"));
							application = dbReader.GetString(dbReader.GetOrdinal("Application"));
							unit = dbReader.GetString(dbReader.GetOrdinal("Unit"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}
		/// <summary>
		/// Reads the prescribing doctor's names, codes and the prescription code from the same
		/// procedure. A missing row is logged at Fatal with the id before the exception is thrown,
		/// and a NULL in any of the five columns throws.
		/// </summary>
		public static bool GetG1Prescription(string dbConnStr, Guid g1PrescriptionGuid, out string doctorFirstName, out string doctorLastName, out string doctorCode, out string doctorFirmCode, out string prescriptionCode)
		{
			doctorFirstName = string.Empty;
			doctorLastName = string.Empty;
			doctorCode = string.Empty;
			doctorFirmCode = string.Empty;
			prescriptionCode = string.Empty;
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_GetG1Prescription", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();
						dbCommand.Parameters.Add("@G1PrescriptionId", System.Data.SqlDbType.UniqueIdentifier).Value = g1PrescriptionGuid;

						using (SqlDataReader dbReader = dbCommand.ExecuteReader())
						{
							if (!dbReader.Read())
							{
								IntegrationComponent.log.Fatal("SendResult::Ne postoji G1PrescriptionId = '" + g1PrescriptionGuid.ToString() + "'");
								throw new Exception("Greška:Ne postoji recept za slanje odgovora.");
							}
							doctorFirstName = dbReader.GetString(dbReader.GetOrdinal("DoctorFirstName"));
							doctorLastName = dbReader.GetString(dbReader.GetOrdinal("DoctorLastName"));
							doctorCode = dbReader.GetString(dbReader.GetOrdinal("DoctorCode"));
							doctorFirmCode = dbReader.GetString(dbReader.GetOrdinal("DoctorFirmCode"));
							prescriptionCode = dbReader.GetString(dbReader.GetOrdinal("PrescriptionCode"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Saves one prescription from a list-by-patient response, mapping tags of xmlDoc to
		/// parameters of g1_LogPrescListRequestByPatient. Some tags add their parameter only when
		/// present. Others always add one, falling back to an empty string. The doctor fields come
		/// from prescription.Author, not from the XML.
		/// </summary>
		public static bool SaveListRequestByPatientPrescriptionHRV(
												  string dbConnStr,
												  Guid requestId,
												  com.calvalin.healthcare.IPrescriptionHRVRequest prescription,
												  XmlDocument xmlDoc)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescListRequestByPatient", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();

						XmlNodeList nodes = null;

						dbCommand.Parameters.Add("@RequestId", System.Data.SqlDbType.UniqueIdentifier).Value = requestId;
						nodes = xmlDoc.GetElementsByTagName("IdentifikatorRecepta");
						// When a tag like IdentifikatorRecepta is missing, its parameter is not
						// added at all. The procedure then gets nothing for it and its own
						// declaration decides whether the call succeeds.
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@PrescriptionCode", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						nodes = xmlDoc.GetElementsByTagName("SerijskiBroj");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@SerialNo", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						else
						{
							// SerialNo, Comment and similar optional texts are always sent, as an
							// empty string when the tag is absent.
							dbCommand.Parameters.Add("@SerialNo", System.Data.SqlDbType.NVarChar).Value = "";
						}
						nodes = xmlDoc.GetElementsByTagName("VrstaRecepta");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@PrescType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						nodes = xmlDoc.GetElementsByTagName("Napomena");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						else
						{
							dbCommand.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar).Value = "";
						}
						nodes = xmlDoc.GetElementsByTagName("DatumVrijemePropisivanja");
						if (nodes.Count > 0)
						{
							// The prescribing date-time text goes through
							// GlobalFunctions.ConvertToDateTime into a SmallDateTime parameter,
							// which keeps only whole minutes.
							dbCommand.Parameters.Add("@PrescDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDateTime(nodes.Item(0).InnerText);
						}

						nodes = xmlDoc.GetElementsByTagName("Hitno");
						if (nodes.Count > 0)
						{
							// Flag tags such as Hitno are converted with Convert.ToInt32. Text
							// like "1" or "0" works, while non-numeric text throws
							// FormatException, which is rethrown.
							dbCommand.Parameters.Add("@Urgent", System.Data.SqlDbType.Int).Value = Convert.ToInt32(nodes.Item(0).InnerText);
						}
						nodes = xmlDoc.GetElementsByTagName("PrekoracenaMaksimalnaDoza");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@Overdose", System.Data.SqlDbType.Int).Value = Convert.ToInt32(nodes.Item(0).InnerText);
						}
						nodes = xmlDoc.GetElementsByTagName("LijekSadrziOpojneDroge");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@Narcotic", System.Data.SqlDbType.Int).Value = Convert.ToInt32(nodes.Item(0).InnerText);
						}
						nodes = xmlDoc.GetElementsByTagName("PonovljiviRecept");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@ReissueTotal", System.Data.SqlDbType.Int).Value = Convert.ToInt32(nodes.Item(0).InnerText);
						}
						nodes = xmlDoc.GetElementsByTagName("ZamjenskiLijek");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@Substitution", System.Data.SqlDbType.Int).Value = Convert.ToInt32(nodes.Item(0).InnerText);
						}
						nodes = xmlDoc.GetElementsByTagName("NacinIsporuke");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@DeliveryType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						nodes = xmlDoc.GetElementsByTagName("Ocevidnik");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@NarcoticJournal", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						else
						{
							dbCommand.Parameters.Add("@NarcoticJournal", System.Data.SqlDbType.NVarChar).Value = "";
						}
						nodes = xmlDoc.GetElementsByTagName("Primarna_SekundarnaPrevencija");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@Prevention", System.Data.SqlDbType.Int).Value = Convert.ToInt32(nodes.Item(0).InnerText);
						}
						// The parent tag only decides whether the child tags are looked up. Each
						// child lookup still searches the whole document and takes its first
						// match.
						nodes = xmlDoc.GetElementsByTagName("PrijavaOzljedeBolesti");
						if (nodes.Count > 0)
						{
							nodes = xmlDoc.GetElementsByTagName("IdentifikatorPrijave");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@OrpbNo", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@OrpbNo", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("TipPrijave");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@OrpbType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@OrpbType", System.Data.SqlDbType.NVarChar).Value = "";
							}
						}
						else
						{
							dbCommand.Parameters.Add("@OrpbNo", System.Data.SqlDbType.NVarChar).Value = "";
							dbCommand.Parameters.Add("@OrpbType", System.Data.SqlDbType.NVarChar).Value = "";
						}
						nodes = xmlDoc.GetElementsByTagName("LijekoviISupstance");
						if (nodes.Count > 0)
						{
							nodes = xmlDoc.GetElementsByTagName("TipLijekaSupstance");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@DrugType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							nodes = xmlDoc.GetElementsByTagName("SifraLijekaSupstance");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@Atc", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							nodes = xmlDoc.GetElementsByTagName("NacinUpotrebe");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@Application", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@Application", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("Kolicina");
							if (nodes.Count > 0)
							{
								// Kolicina is parsed with the en-US culture, so a dot is the
								// decimal point on every machine: "2.5" becomes 2.5.
								dbCommand.Parameters.Add("@Qty", System.Data.SqlDbType.Decimal).Value = Convert.ToDecimal(nodes.Item(0).InnerText, new System.Globalization.CultureInfo("en-US"));
							}
							nodes = xmlDoc.GetElementsByTagName("Jedinica");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@Unit", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@Unit", System.Data.SqlDbType.NVarChar).Value = "";
							}
						}
						// Sifra is taken as the first Sifra element anywhere in the document once
						// a Dijagnoza element exists. Moving the diagnosis later in the XML, after
						// another Sifra, would change what is stored.
						nodes = xmlDoc.GetElementsByTagName("Dijagnoza");
						if (nodes.Count > 0)
						{
							nodes = xmlDoc.GetElementsByTagName("Sifra");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@ICDCode", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
						}
						nodes = xmlDoc.GetElementsByTagName("Pacijent");
						if (nodes.Count > 0)
						{
							nodes = xmlDoc.GetElementsByTagName("IdentifikacijskiBroj");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@PatientCode", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							nodes = xmlDoc.GetElementsByTagName("TipIdentifikacije");
							if (nodes.Count > 0)
							{
								// The identification type text is mapped to a number:
								// MBOsiguraneOsobe 0, BrojBolesnickogListaINO 1, BrojPutovnice 2,
								// BrojEuropskeKarteZO 3, HZZOBrojOsiguraneOsobe 4. Any other text
								// is sent as -1.
								var ctype = nodes.Item(0).InnerText;
								int itype = -1;
								if (ctype == "MBOsiguraneOsobe")
								{
									itype = 0;
								}
								else if (ctype == "BrojBolesnickogListaINO")
								{
									itype = 1;
								}
								else if (ctype == "BrojPutovnice")
								{
									itype = 2;
								}
								else if (ctype == "BrojEuropskeKarteZO")
								{
									itype = 3;
								}
								else if (ctype == "HZZOBrojOsiguraneOsobe")
								{
									itype = 4;
								}
								dbCommand.Parameters.Add("@PatientCodeType", System.Data.SqlDbType.Int).Value = itype;
							}
							nodes = xmlDoc.GetElementsByTagName("Ime");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@PatientFirstName", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@PatientFirstName", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("Prezime");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@PatientLastName", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@PatientLastName", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("Spol");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@Sex", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@Sex", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("DatumRodjenja");
							if (nodes.Count > 0)
							{
								// BirthDate is sent as DateTime when the tag exists and as an
								// empty NVarChar when it does not, so the parameter's SQL type
								// depends on the input.
								dbCommand.Parameters.Add("@BirthDate", System.Data.SqlDbType.DateTime).Value = GlobalFunctions.ConvertToDate(nodes.Item(0).InnerText);
							}
							else
							{
								dbCommand.Parameters.Add("@BirthDate", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("DrzavaOsiguranja");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@StateCode", System.Data.SqlDbType.NChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								// A missing DrzavaOsiguranja is sent as a single space in an NChar
								// parameter, not as an empty string.
								dbCommand.Parameters.Add("@StateCode", System.Data.SqlDbType.NChar).Value = " ";
							}
							nodes = xmlDoc.GetElementsByTagName("OslobodenjeOdSudjelovanja");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@OOSCode", System.Data.SqlDbType.NChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@OOSCode", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("DopunskoOsiguranje");
							if (nodes.Count > 0)
							{
								nodes = xmlDoc.GetElementsByTagName("DavateljOsiguranja");
								if (nodes.Count > 0)
								{
									dbCommand.Parameters.Add("@AddInsCode", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
								}
								// BrojPolice is the first such element in the whole document, so
								// it is taken from the supplementary-insurance section only if no
								// earlier BrojPolice exists.
								nodes = xmlDoc.GetElementsByTagName("BrojPolice");
								if (nodes.Count > 0)
								{
									dbCommand.Parameters.Add("@AddInsNo", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
								}
							}
							else
							{
								dbCommand.Parameters.Add("@AddInsCode", System.Data.SqlDbType.NVarChar).Value = "";
								dbCommand.Parameters.Add("@AddInsNo", System.Data.SqlDbType.NVarChar).Value = "";
							}

							// Overseer data is sent only for the SPECIALIST type; any other type
							// sends empty strings. Both parameters sit inside the Pacijent branch,
							// so without a Pacijent element neither patient nor overseer
							// parameters are added.
							if (prescription.overseerType == OverseerType.SPECIALIST)
							{
								dbCommand.Parameters.Add("@OverseerType", System.Data.SqlDbType.NVarChar).Value = prescription.overseerType.ToString();
								dbCommand.Parameters.Add("@SpecialistCode", System.Data.SqlDbType.NVarChar).Value = prescription.OverseerId;
							}
							else
							{
								dbCommand.Parameters.Add("@OverseerType", System.Data.SqlDbType.NVarChar).Value = "";
								dbCommand.Parameters.Add("@SpecialistCode", System.Data.SqlDbType.NVarChar).Value = "";
							}
						}
						// These are added unconditionally. A null Author or HCOrganization throws
						// before the procedure runs, and the exception is rethrown.
						dbCommand.Parameters.Add("@DoctorFirstName", System.Data.SqlDbType.NVarChar).Value = prescription.Author.FirstName;
						dbCommand.Parameters.Add("@DoctorCode", System.Data.SqlDbType.NVarChar).Value = prescription.Author.InstanceIdentifier;
						dbCommand.Parameters.Add("@DoctorLastName", System.Data.SqlDbType.NVarChar).Value = prescription.Author.LastName;
						dbCommand.Parameters.Add("@DoctorFirmCode", System.Data.SqlDbType.NVarChar).Value = prescription.Author.HCOrganization.InstanceIdentifier;
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Saves one reissue response through g1_LogPrescListRequestByPatientReissue. Sender
		/// details come from reissue.Author and the rest from xmlDoc. IdentifikatorOdgovora,
		/// IdentifikatorRecepta and InformacijaOIzdavanjuLijeka are required, and a missing one
		/// throws when Item(0) is null.
		/// </summary>
		public static bool SavePrescReissueDetails(string _dbConnStr,
													Guid requestId,
													com.calvalin.healthcare.IPrescriptionHRVResponse reissue,
													XmlDocument xmlDoc)
		{
			try
			{
				using (SqlConnection dbConnection = new SqlConnection(_dbConnStr))
				{
					dbConnection.Open();

					using (SqlCommand dbCommand = new SqlCommand("g1_LogPrescListRequestByPatientReissue", dbConnection))
					{
						dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
						dbCommand.Parameters.Clear();

						XmlNodeList nodes = null;

						dbCommand.Parameters.Add("@RequestId", System.Data.SqlDbType.UniqueIdentifier).Value = requestId;
						dbCommand.Parameters.Add("@MedicalActivity", System.Data.SqlDbType.NVarChar).Value = reissue.MedicalActivity;
						// The sender address is City and StreetName joined by a comma and a space,
						// so City "A" and StreetName "B" give "A, B".
						dbCommand.Parameters.Add("@AddressSender", System.Data.SqlDbType.NVarChar).Value = reissue.Author.HCOrganization.Address.City + ", " + reissue.Author.HCOrganization.Address.StreetName;
						dbCommand.Parameters.Add("@PharmacistFirstName", System.Data.SqlDbType.NVarChar).Value = reissue.Author.FirstName;
						dbCommand.Parameters.Add("@PharmacistCode", System.Data.SqlDbType.NVarChar).Value = reissue.Author.InstanceIdentifier;
						dbCommand.Parameters.Add("@PharmacistLastName", System.Data.SqlDbType.NVarChar).Value = reissue.Author.LastName;
						dbCommand.Parameters.Add("@PharmacistFirmCode", System.Data.SqlDbType.NVarChar).Value = reissue.Author.HCOrganization.InstanceIdentifier;
						dbCommand.Parameters.Add("@RoleCode", System.Data.SqlDbType.NVarChar).Value = reissue.Author.RoleCode.ToString();

						nodes = xmlDoc.GetElementsByTagName("IdentifikatorOdgovora");
						dbCommand.Parameters.Add("@ResponseIdSender", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;

						nodes = xmlDoc.GetElementsByTagName("IdentifikatorRecepta");
						dbCommand.Parameters.Add("@PrescriptionCode", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						nodes = xmlDoc.GetElementsByTagName("SerijskiBroj");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@SerialNo", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						else
						{
							dbCommand.Parameters.Add("@SerialNo", System.Data.SqlDbType.NVarChar).Value = "";
						}
						nodes = xmlDoc.GetElementsByTagName("Napomena");
						if (nodes.Count > 0)
						{
							dbCommand.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						}
						else
						{
							dbCommand.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar).Value = "";
						}

						nodes = xmlDoc.GetElementsByTagName("InformacijaOIzdavanjuLijeka");
						var sanswer = nodes.Item(0).InnerText;
						dbCommand.Parameters.Add("@Answer", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
						// Only the exact answer PRESC_RESULT_OK reads the dispensing data. That
						// branch requires VrijemeIzdavanjaLijeka, TipLijekaSupstance,
						// SifraLijekaSupstance and Kolicina, while NacinUpotrebe and Jedinica fall
						// back to empty strings.
						if (sanswer == "PRESC_RESULT_OK")
						{
							nodes = xmlDoc.GetElementsByTagName("VrijemeIzdavanjaLijeka");
							dbCommand.Parameters.Add("@IssueDate", System.Data.SqlDbType.SmallDateTime).Value = GlobalFunctions.ConvertToDateTime(nodes.Item(0).InnerText);

							nodes = xmlDoc.GetElementsByTagName("TipLijekaSupstance");
							dbCommand.Parameters.Add("@DrugType", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							nodes = xmlDoc.GetElementsByTagName("SifraLijekaSupstance");
							dbCommand.Parameters.Add("@Atc", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							nodes = xmlDoc.GetElementsByTagName("NacinUpotrebe");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@Application", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@Application", System.Data.SqlDbType.NVarChar).Value = "";
							}
							nodes = xmlDoc.GetElementsByTagName("Kolicina");
							// The quantity uses en-US parsing, like
							// SaveListRequestByPatientPrescriptionHRV, so "1.5" becomes 1.5
							// regardless of the machine culture.
							dbCommand.Parameters.Add("@Qty", System.Data.SqlDbType.Decimal).Value = Convert.ToDecimal(nodes.Item(0).InnerText, new System.Globalization.CultureInfo("en-US"));
							nodes = xmlDoc.GetElementsByTagName("Jedinica");
							if (nodes.Count > 0)
							{
								dbCommand.Parameters.Add("@Unit", System.Data.SqlDbType.NVarChar).Value = nodes.Item(0).InnerText;
							}
							else
							{
								dbCommand.Parameters.Add("@Unit", System.Data.SqlDbType.NVarChar).Value = "";
							}
						}
						else
						{
							// For any other answer, the same six parameters are still sent with
							// placeholder values: a fixed early IssueDate, empty texts, and a
							// quantity of zero passed as a double into the Decimal parameter. The
							// procedure therefore always receives the full parameter set.
							dbCommand.Parameters.Add("@IssueDate", System.Data.SqlDbType.SmallDateTime).Value = new DateTime(1900, 1, 1);
							dbCommand.Parameters.Add("@DrugType", System.Data.SqlDbType.NVarChar).Value = "";
							dbCommand.Parameters.Add("@Atc", System.Data.SqlDbType.NVarChar).Value = "";
							dbCommand.Parameters.Add("@Application", System.Data.SqlDbType.NVarChar).Value = "";
							dbCommand.Parameters.Add("@Qty", System.Data.SqlDbType.Decimal).Value = 0d;
							dbCommand.Parameters.Add("@Unit", System.Data.SqlDbType.NVarChar).Value = "";
						}
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}
	}
}
