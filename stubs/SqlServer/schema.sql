-- STAND-IN: the pharmacy's SQL Server database, for PostgreSQL. Every table and column that the SQL text of both SqlMethods
-- names, and every procedure they call, as a function taking the callers' parameters by name. No data rows: the pharmacy's
-- parameters, this computer and its users are added by whoever runs it (README).
DROP SCHEMA IF EXISTS public CASCADE;
CREATE SCHEMA public;

CREATE TABLE Parameter (ParameterName text PRIMARY KEY, Value text);
CREATE TABLE Parameters (EntityHzzoCode text, EntityName text, EntityTown text, EntityStreet text);
CREATE TABLE Users (MBO text PRIMARY KEY, UserName text, HzzoUserCode text);
CREATE TABLE ComputersOnLan (ComputerName text PRIMARY KEY, G1SmartCardReader text, AID text);

-- e-prescriptions fetched from CEZIH; the pharmacy fills in what it charged (PrescType, Note, HzzoPrice ... HzzoDebit)
CREATE TABLE G1Prescription (
	G1PrescriptionId uuid PRIMARY KEY DEFAULT gen_random_uuid(), RequestId uuid, PrescriptionCode text UNIQUE, SerialNo text,
	PrescType text, Note text, PrescDate timestamp, Urgent int, Overdose int, Narcotic int, ReissueTotal int, Substitution int,
	DeliveryType text, NarcoticJournal text, Prevention int, OrpbNo text, OrpbType text, DrugType text, Atc text, Application text,
	Qty numeric, Unit text, ICDCode text, PatientCode text, PatientCodeType int, PatientFirstName text, PatientLastName text, Sex text,
	BirthDate timestamp, StateCode text, OOSCode text, AddInsCode text, AddInsNo text, OverseerType text, SpecialistCode text,
	DoctorFirstName text, DoctorCode text, DoctorLastName text, DoctorFirmCode text,
	HzzoPrice double precision, AddPayment numeric(19,4), HzzoPointAmount double precision, HzzoDebit double precision,
	TakeOverStatus int NOT NULL DEFAULT 0, SendResultStatus smallint NOT NULL DEFAULT 0, ResultId uuid,
	SendReportStatus smallint NOT NULL DEFAULT 0, ReportId uuid);

CREATE TABLE G1RequestByPatient (
	RequestId uuid PRIMARY KEY, CashRegister int, RequestType text, PatientCodeType int, PatientCode text, RequestTime timestamp DEFAULT now(),
	AckCode text, MessageTypeCode text, ReasonCode text, PharmacistFirstName text, PharmacistCode text, PharmacistLastName text,
	PharmacistFirmCode text, RequestIdWrap text, ResponseIdWrap text, ResponseSendingTime text, ResultPayload text, Text text, ResponseTime timestamp);

CREATE TABLE G1PrescReissue (
	RequestId uuid, MedicalActivity text, AddressSender text, PharmacistFirstName text, PharmacistCode text, PharmacistLastName text,
	PharmacistFirmCode text, RoleCode text, ResponseIdSender text, PrescriptionCode text, SerialNo text, Comment text, Answer text,
	IssueDate timestamp, DrugType text, Atc text, Application text, Qty numeric, Unit text);

CREATE TABLE G1PrescTakeover (
	TakeoverId uuid PRIMARY KEY, G1PrescriptionId uuid REFERENCES G1Prescription, RequestTime timestamp DEFAULT now(),
	AckCode text, MessageTypeCode text, ReasonCode text, PharmacistFirstName text, PharmacistCode text, PharmacistLastName text,
	PharmacistFirmCode text, RequestIdWrap text, ResponseIdWrap text, ResponseSendingTime text, ResultPayload text,
	ErrorDescription text, Text text, ResponseTime timestamp);

-- the answer to a prescription (OdgovorNaReceptHRV), the report (ReceptHRVReport) and the storno, each with CEZIH's acknowledgement
CREATE TABLE G1PrescResult (
	ResultId uuid PRIMARY KEY, G1PrescriptionId uuid REFERENCES G1Prescription, Comment text, Answer text, Aid text, Mbo text,
	PrescriptionCode text, MessageId text, RequestTime timestamp DEFAULT now(), AckCode text, MessageTypeCode text, ReasonCode text,
	ResponseIdWrap text, Text text, ResultStatus int, ResponseTime timestamp);

CREATE TABLE G1PrescReport (
	ReportId uuid PRIMARY KEY, G1PrescriptionId uuid REFERENCES G1Prescription, Comment text, Mbo text, MessageId text,
	RequestTime timestamp DEFAULT now(), AckCode text, MessageTypeCode text, ReasonCode text, ResponseIdWrap text, Text text,
	XmlError text, ReportStatus int, ResponseTime timestamp);

CREATE TABLE G1PrescCancel (
	CancelId uuid PRIMARY KEY, G1PrescriptionId uuid REFERENCES G1Prescription, DocType int, MessageId text, RequestTime timestamp DEFAULT now(),
	AckCode text, MessageTypeCode text, ReasonCode text, ResponseIdWrap text, Text text, XmlError text, ResponseTime timestamp);

-- insurance status: one request row per message (and per further answer), one details row per patient
CREATE TABLE G1PatientPolicyStatus (
	PolicyStatusId uuid PRIMARY KEY, MessageId text, PatientCode text, RequestTime timestamp DEFAULT now(), AckCode text,
	MessageTypeCode text, ReasonCode text, QueryResponseCode text, RemainingResponses int, TotalResponses int, ResultPayload text,
	ResponseIdWrap text, Text text, ResponseTime timestamp);

CREATE TABLE G1PatientInsuranceDetails (
	PatientCode text PRIMARY KEY, ResponseStatus smallint NOT NULL DEFAULT 0, VerificationDate timestamp,
	InsuranceCompanyInsType text, InsuranceNo text, InsuranceType text, InsuranceStatus text, StartInsuranceDate timestamp,
	EndInsuranceDate timestamp, InsuranceCompany text, AddInsCompanyInsType text, AddInsNo text, AddInsType text, AddInsStatus text,
	StartAddInsDate timestamp, EndAddInsDate timestamp, AddInsCompany text);

CREATE TABLE G1TimeLog (Method text, EntryTime timestamp, ExitTime timestamp, CezihStartTime timestamp, CezihEndTime timestamp);

-- Procedures. Parameters keep the callers' names; columns are always qualified, so that the names stay apart.

CREATE FUNCTION db_ComputersOnLan_GetParameters(ComputerName text) RETURNS TABLE (G1SmartCardReader text, AID text)
LANGUAGE sql AS $$ SELECT c.G1SmartCardReader, c.AID FROM ComputersOnLan c WHERE c.ComputerName = $1 $$;

CREATE FUNCTION g1_TimeLog(method text, entryTime timestamp, exitTime timestamp, cezihStartTime timestamp, cezihEndTime timestamp) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1TimeLog VALUES ($1, $2, $3, $4, $5) $$;

CREATE FUNCTION g1_GetG1Prescription(G1PrescriptionId uuid) RETURNS SETOF G1Prescription
LANGUAGE sql AS $$ SELECT * FROM G1Prescription p WHERE p.G1PrescriptionId = $1 $$;

CREATE FUNCTION g1_GetPrescResultByG1PrescriptionId(G1PrescriptionId uuid) RETURNS TABLE (Mbo text, MessageId text)
LANGUAGE sql AS $$ SELECT r.Mbo, r.MessageId FROM G1Prescription p JOIN G1PrescResult r ON r.ResultId = p.ResultId WHERE p.G1PrescriptionId = $1 $$;

CREATE FUNCTION g1_GetPrescReportByG1PrescriptionId(G1PrescriptionId uuid) RETURNS TABLE (Mbo text, MessageId text)
LANGUAGE sql AS $$ SELECT r.Mbo, r.MessageId FROM G1Prescription p JOIN G1PrescReport r ON r.ReportId = p.ReportId WHERE p.G1PrescriptionId = $1 $$;

CREATE FUNCTION g1_GetPrescriptionByResultMessageId(MessageId text)
RETURNS TABLE (G1PrescriptionId uuid, PrescType text, Note text, HzzoPrice double precision, AddPayment numeric, HzzoPointAmount double precision, HzzoDebit double precision)
LANGUAGE sql AS $$ SELECT p.G1PrescriptionId, p.PrescType, p.Note, p.HzzoPrice, p.AddPayment, p.HzzoPointAmount, p.HzzoDebit
	FROM G1PrescResult r JOIN G1Prescription p ON p.G1PrescriptionId = r.G1PrescriptionId WHERE r.MessageId = $1 $$;

-- prescriptions
CREATE FUNCTION g1_LogRequestByPatientRequest(CashRegister int, RequestId uuid, RequestType text, PatientCodeType int, PatientCode text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1RequestByPatient (RequestId, CashRegister, RequestType, PatientCodeType, PatientCode) VALUES ($2, $1, $3, $4, $5) $$;

CREATE FUNCTION g1_LogRequestByPatientResponse(RequestId uuid, AckCode text, MessageTypeCode text, ReasonCode text, PharmacistFirstName text,
	PharmacistCode text, PharmacistLastName text, PharmacistFirmCode text, RequestIdWrap text, ResponseIdWrap text, ResponseSendingTime text,
	ResultPayload text, Text text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1RequestByPatient SET AckCode = $2, MessageTypeCode = $3, ReasonCode = $4, PharmacistFirstName = $5, PharmacistCode = $6,
	PharmacistLastName = $7, PharmacistFirmCode = $8, RequestIdWrap = $9, ResponseIdWrap = $10, ResponseSendingTime = $11, ResultPayload = $12,
	Text = $13, ResponseTime = now() WHERE G1RequestByPatient.RequestId = $1 $$;

-- a date given as '' is 1900-01-01, as SQL Server takes it
CREATE FUNCTION g1_LogPrescListRequestByPatient(RequestId uuid, PrescriptionCode text, SerialNo text DEFAULT '', PrescType text DEFAULT '',
	Comment text DEFAULT '', PrescDate timestamp DEFAULT NULL, Urgent int DEFAULT 0, Overdose int DEFAULT 0, Narcotic int DEFAULT 0,
	ReissueTotal int DEFAULT 0, Substitution int DEFAULT 0, DeliveryType text DEFAULT '', NarcoticJournal text DEFAULT '', Prevention int DEFAULT 0,
	OrpbNo text DEFAULT '', OrpbType text DEFAULT '', DrugType text DEFAULT '', Atc text DEFAULT '', Application text DEFAULT '',
	Qty numeric DEFAULT 0, Unit text DEFAULT '', ICDCode text DEFAULT '', PatientCode text DEFAULT '', PatientCodeType int DEFAULT 0,
	PatientFirstName text DEFAULT '', PatientLastName text DEFAULT '', Sex text DEFAULT '', BirthDate text DEFAULT '', StateCode text DEFAULT '',
	OOSCode text DEFAULT '', AddInsCode text DEFAULT '', AddInsNo text DEFAULT '', OverseerType text DEFAULT '', SpecialistCode text DEFAULT '',
	DoctorFirstName text DEFAULT '', DoctorCode text DEFAULT '', DoctorLastName text DEFAULT '', DoctorFirmCode text DEFAULT '') RETURNS void
LANGUAGE sql AS $$
	INSERT INTO G1Prescription AS p (RequestId, PrescriptionCode, SerialNo, PrescType, Note, PrescDate, Urgent, Overdose, Narcotic, ReissueTotal,
		Substitution, DeliveryType, NarcoticJournal, Prevention, OrpbNo, OrpbType, DrugType, Atc, Application, Qty, Unit, ICDCode, PatientCode,
		PatientCodeType, PatientFirstName, PatientLastName, Sex, BirthDate, StateCode, OOSCode, AddInsCode, AddInsNo, OverseerType, SpecialistCode,
		DoctorFirstName, DoctorCode, DoctorLastName, DoctorFirmCode)
	VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19, $20, $21, $22, $23, $24, $25, $26, $27,
		CASE WHEN $28 = '' THEN timestamp '1900-01-01' ELSE $28::timestamp END, $29, $30, $31, $32, $33, $34, $35, $36, $37, $38)
	ON CONFLICT (PrescriptionCode) DO UPDATE SET RequestId = EXCLUDED.RequestId $$;

CREATE FUNCTION g1_LogPrescListRequestByPatientReissue(RequestId uuid, MedicalActivity text DEFAULT '', AddressSender text DEFAULT '',
	PharmacistFirstName text DEFAULT '', PharmacistCode text DEFAULT '', PharmacistLastName text DEFAULT '', PharmacistFirmCode text DEFAULT '',
	RoleCode text DEFAULT '', ResponseIdSender text DEFAULT '', PrescriptionCode text DEFAULT '', SerialNo text DEFAULT '', Comment text DEFAULT '',
	Answer text DEFAULT '', IssueDate timestamp DEFAULT NULL, DrugType text DEFAULT '', Atc text DEFAULT '', Application text DEFAULT '',
	Qty numeric DEFAULT 0, Unit text DEFAULT '') RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PrescReissue VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19) $$;

-- take-over; the request reports the rows it wrote
CREATE FUNCTION g1_LogPrescTakeoverRequest(TakeoverId uuid, G1PrescriptionId uuid) RETURNS int
LANGUAGE sql AS $$ WITH t AS (INSERT INTO G1PrescTakeover (TakeoverId, G1PrescriptionId) SELECT $1, p.G1PrescriptionId FROM G1Prescription p
	WHERE p.G1PrescriptionId = $2 RETURNING 1) SELECT count(*)::int FROM t $$;

CREATE FUNCTION g1_LogPrescTakeoverResponse(TakeoverId uuid, AckCode text, MessageTypeCode text, ReasonCode text, PharmacistFirstName text,
	PharmacistCode text, PharmacistLastName text, PharmacistFirmCode text, RequestIdWrap text, ResponseIdWrap text, ResponseSendingTime text,
	ResultPayload text, ErrorDescription text, Text text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1PrescTakeover SET AckCode = $2, MessageTypeCode = $3, ReasonCode = $4, PharmacistFirstName = $5, PharmacistCode = $6,
	PharmacistLastName = $7, PharmacistFirmCode = $8, RequestIdWrap = $9, ResponseIdWrap = $10, ResponseSendingTime = $11, ResultPayload = $12,
	ErrorDescription = $13, Text = $14, ResponseTime = now() WHERE G1PrescTakeover.TakeoverId = $1 $$;

CREATE FUNCTION g1_LogPrescTakeoverSuccess(G1PrescriptionId uuid, TakeOverStatus int) RETURNS void
LANGUAGE sql AS $$ UPDATE G1Prescription SET TakeOverStatus = $2 WHERE G1Prescription.G1PrescriptionId = $1 $$;

-- the answer (dispensing): CEZIH's acknowledgement sets SendResultStatus/ResultId on the prescription
CREATE FUNCTION g1_LogPrescResultRequest(ResultId uuid, G1PrescriptionId uuid, Comment text, Answer text, Aid text, Mbo text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PrescResult (ResultId, G1PrescriptionId, Comment, Answer, Aid, Mbo) VALUES ($1, $2, $3, $4, $5, $6) $$;

CREATE FUNCTION g1_LogPrescResultMessageId(ResultId uuid, PrescriptionCode text, MessageId text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1PrescResult SET PrescriptionCode = $2, MessageId = $3 WHERE G1PrescResult.ResultId = $1 $$;

CREATE FUNCTION g1_LogPrescResultResponse(MessageId text, AckCode text, MessageTypeCode text, ReasonCode text, ResponseIdWrap text, Text text,
	ResultStatus int) RETURNS void
LANGUAGE sql AS $$
	UPDATE G1PrescResult SET AckCode = $2, MessageTypeCode = $3, ReasonCode = $4, ResponseIdWrap = $5, Text = $6, ResultStatus = $7,
		ResponseTime = now() WHERE G1PrescResult.MessageId = $1;
	UPDATE G1Prescription p SET SendResultStatus = $7, ResultId = r.ResultId FROM G1PrescResult r
		WHERE r.MessageId = $1 AND p.G1PrescriptionId = r.G1PrescriptionId $$;

-- the report: CEZIH's acknowledgement sets SendReportStatus/ReportId on the prescription
CREATE FUNCTION g1_LogPrescReportRequest(ReportId uuid, G1PrescriptionId uuid, Comment text, Mbo text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PrescReport (ReportId, G1PrescriptionId, Comment, Mbo) VALUES ($1, $2, $3, $4) $$;

CREATE FUNCTION g1_LogPrescReportMessageId(ReportId uuid, MessageId text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1PrescReport SET MessageId = $2 WHERE G1PrescReport.ReportId = $1 $$;

CREATE FUNCTION g1_LogPrescReportResponse(MessageId text, AckCode text, MessageTypeCode text, ReasonCode text, ResponseIdWrap text, Text text,
	XmlError text, ReportStatus int) RETURNS void
LANGUAGE sql AS $$
	UPDATE G1PrescReport SET AckCode = $2, MessageTypeCode = $3, ReasonCode = $4, ResponseIdWrap = $5, Text = $6, XmlError = $7,
		ReportStatus = $8, ResponseTime = now() WHERE G1PrescReport.MessageId = $1;
	UPDATE G1Prescription p SET SendReportStatus = $8, ReportId = r.ReportId FROM G1PrescReport r
		WHERE r.MessageId = $1 AND p.G1PrescriptionId = r.G1PrescriptionId $$;

-- storno
CREATE FUNCTION g1_LogPrescCancelRequest(CancelId uuid, G1PrescriptionId uuid, DocType int) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PrescCancel (CancelId, G1PrescriptionId, DocType) VALUES ($1, $2, $3) $$;

CREATE FUNCTION g1_LogPrescCancelMessageId(CancelId uuid, MessageId text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1PrescCancel SET MessageId = $2 WHERE G1PrescCancel.CancelId = $1 $$;

CREATE FUNCTION g1_LogPrescCancelResponse(MessageId text, AckCode text, MessageTypeCode text, ReasonCode text, ResponseIdWrap text, Text text,
	XmlError text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1PrescCancel SET AckCode = $2, MessageTypeCode = $3, ReasonCode = $4, ResponseIdWrap = $5, Text = $6, XmlError = $7,
	ResponseTime = now() WHERE G1PrescCancel.MessageId = $1 $$;

-- insurance status
CREATE FUNCTION g1_LogPatientPolicyStatusRequest(PolicyStatusId uuid, MessageId text, PatientCode text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PatientPolicyStatus (PolicyStatusId, MessageId, PatientCode) VALUES ($1, $2, $3) $$;

CREATE FUNCTION g1_LogPatientPolicyStatusResponse(PolicyStatusId uuid, MessageId text, AckCode text, MessageTypeCode text, ReasonCode text,
	QueryResponseCode text, RemainingResponses int, TotalResponses int, ResultPayload text, ResponseIdWrap text, Text text) RETURNS void
LANGUAGE sql AS $$ UPDATE G1PatientPolicyStatus SET MessageId = $2, AckCode = $3, MessageTypeCode = $4, ReasonCode = $5, QueryResponseCode = $6,
	RemainingResponses = $7, TotalResponses = $8, ResultPayload = $9, ResponseIdWrap = $10, Text = $11, ResponseTime = now()
	WHERE G1PatientPolicyStatus.PolicyStatusId = $1 $$;

CREATE FUNCTION g1_LogPatientInsuranceDetailsBasic(PatientCode text, InsuranceCompanyInsType text, InsuranceNo text, InsuranceType text,
	InsuranceStatus text, VerificationDate timestamp, StartInsuranceDate timestamp, EndInsuranceDate timestamp, InsuranceCompany text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PatientInsuranceDetails AS d (PatientCode, VerificationDate, InsuranceCompanyInsType, InsuranceNo, InsuranceType,
		InsuranceStatus, StartInsuranceDate, EndInsuranceDate, InsuranceCompany) VALUES ($1, $6, $2, $3, $4, $5, $7, $8, $9)
	ON CONFLICT (PatientCode) DO UPDATE SET VerificationDate = $6, InsuranceCompanyInsType = $2, InsuranceNo = $3, InsuranceType = $4,
		InsuranceStatus = $5, StartInsuranceDate = $7, EndInsuranceDate = $8, InsuranceCompany = $9 $$;

CREATE FUNCTION g1_LogPatientInsuranceDetailsAddIns(PatientCode text, AddInsCompanyInsType text, AddInsNo text, AddInsType text,
	AddInsStatus text, VerificationDate timestamp, StartAddInsDate timestamp, EndAddInsDate timestamp, InsuranceCompany text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO G1PatientInsuranceDetails AS d (PatientCode, VerificationDate, AddInsCompanyInsType, AddInsNo, AddInsType,
		AddInsStatus, StartAddInsDate, EndAddInsDate, AddInsCompany) VALUES ($1, $6, $2, $3, $4, $5, $7, $8, $9)
	ON CONFLICT (PatientCode) DO UPDATE SET VerificationDate = $6, AddInsCompanyInsType = $2, AddInsNo = $3, AddInsType = $4,
		AddInsStatus = $5, StartAddInsDate = $7, EndAddInsDate = $8, AddInsCompany = $9 $$;
