-- Tables and procedures of the chat back end, as its code names them (T-SQL, SQL Server).
-- The CRM creates one set of Process_{PID}_* tables per process; this script creates the set of process 1.
CREATE TABLE Client_chat_Login (id INT IDENTITY(1,1) PRIMARY KEY, Emailid NVARCHAR(200), Name NVARCHAR(200), Connection_id NVARCHAR(200), Sessionid NVARCHAR(200),
    StartDate DATETIME, EndDate DATETIME, Phone NVARCHAR(50), URL NVARCHAR(500), Notes NVARCHAR(MAX), CID INT, ChatType NVARCHAR(50))
CREATE TABLE Client_chat_Login_log (id INT, Emailid NVARCHAR(200), Name NVARCHAR(200), Connection_id NVARCHAR(200), Sessionid NVARCHAR(200),
    StartDate DATETIME, EndDate DATETIME, Phone NVARCHAR(50), URL NVARCHAR(500), Notes NVARCHAR(MAX), CID INT, ChatType NVARCHAR(50))
CREATE TABLE Chat_Mapping_Master (Id INT IDENTITY(1,1) PRIMARY KEY, AgentSessionid NVARCHAR(200), Agent_Connectionid NVARCHAR(200), Agent_name NVARCHAR(200),
    Sessionid NVARCHAR(200), CreateDate DATETIME)
CREATE TABLE Campaign_Master (Campaign_Id INT PRIMARY KEY, Campaign_Name NVARCHAR(200), Process_Id INT)
CREATE TABLE OMNI_Setup (CID INT PRIMARY KEY, Pid INT, FB_Page_Id NVARCHAR(100), Fb_Page_Access_Token NVARCHAR(500), Fb_User_Id NVARCHAR(100), Last_Update DATETIME,
    Twitter_Id NVARCHAR(100), Twitter_AutoResponse_onDirectMessage NVARCHAR(1000), Twitter_Consumer_Key NVARCHAR(200), Twitter_Consumer_Secret NVARCHAR(200),
    Twitter_Access_Token NVARCHAR(200), Twitter_Access_Token_Secret NVARCHAR(200), WhatsAppNo NVARCHAR(50), WhatsApp_User_Id NVARCHAR(100), WhatsApp_Pwd NVARCHAR(100),
    WhatsAppAutoResponse NVARCHAR(1000), Email_Id NVARCHAR(200), Agent_Not_Available INT)
CREATE TABLE Email_Accounts (Account_Id INT IDENTITY(1,1) PRIMARY KEY, Process_Id INT, Email_Id NVARCHAR(200), SMTP_Server NVARCHAR(200), SMTP_Port INT, SMTP_isSSL BIT,
    User_Name NVARCHAR(200), Password NVARCHAR(200), Status INT, isDefault BIT)
CREATE TABLE Email_Template (Email_Template_Id INT PRIMARY KEY, Email_Subject NVARCHAR(500), Email_Content NVARCHAR(MAX))
CREATE TABLE Email_Log (Email_Log_Id INT IDENTITY(1,1) PRIMARY KEY, Log_Date DATETIME, From_Email NVARCHAR(200), To_Email NVARCHAR(200), Email_Subject NVARCHAR(500),
    Email_Content NVARCHAR(MAX), Result NVARCHAR(MAX), Email_Type NVARCHAR(100), Account_Id INT)
CREATE TABLE FacebookWebHook_Log (Id INT IDENTITY(1,1) PRIMARY KEY, Log_Date DATETIME, json_Data NVARCHAR(MAX), Headers NVARCHAR(MAX))
CREATE TABLE FaceBook_LEAD (PID INT, CID INT, CREATED_TIME NVARCHAR(50), Id NVARCHAR(100), PAGE_ID NVARCHAR(100))
CREATE TABLE Process (PID INT PRIMARY KEY, Process_Name NVARCHAR(200), Save_Url NVARCHAR(1000))
CREATE TABLE Process_Log (PID INT, Field_Name NVARCHAR(200), Allow_Null BIT)
CREATE TABLE CallStatus (PID INT, Call_Status NVARCHAR(200))
CREATE TABLE Agent_Break_Master (Break_Id INT PRIMARY KEY, Break_Name NVARCHAR(200))
CREATE TABLE Process_Break (PID INT, Break_Id INT)
CREATE TABLE Chat_ShortCuts (PID INT, CID INT, ShortCuts NVARCHAR(100), msg NVARCHAR(MAX))
CREATE TABLE Process_1_Master (Master_Id INT IDENTITY(1,1) PRIMARY KEY, SAN_Caller_Name NVARCHAR(200), Phone_No NVARCHAR(50), SAN_EMAIL_ID NVARCHAR(200))
CREATE TABLE Process_1_OmniChannel (Id INT IDENTITY(1,1) PRIMARY KEY, Master_Id INT, Channel_Id NVARCHAR(200), UserName NVARCHAR(200), Email_Id NVARCHAR(200))
CREATE TABLE process_1_Omni (Id INT IDENTITY(1,1) PRIMARY KEY, ChatType NVARCHAR(50), msg NVARCHAR(MAX), SendBy NVARCHAR(50), session_id NVARCHAR(200), ip NVARCHAR(50),
    Agent_Name NVARCHAR(200), Log_Date DATETIME DEFAULT GETDATE(), LogID INT)
CREATE TABLE PROCESS_1_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Master_Id INT, CID INT, CallType NVARCHAR(50), CallStatus NVARCHAR(200), Start_Time NVARCHAR(50),
    Agent_Name NVARCHAR(200), AgentSessionid NVARCHAR(200), Remarks NVARCHAR(MAX), Log_Date DATETIME DEFAULT GETDATE())
GO
-- One row (the chat's agent) or none. A mapped session keeps its agent; otherwise the oldest free
-- presence row (Sessionid NULL, with a connection id, no open chat) takes the chat.
CREATE PROCEDURE dbo.OMNI_ASSIGN_CHAT @ChatType NVARCHAR(50), @Request_from NVARCHAR(500), @Sessionid NVARCHAR(200), @CID INT = 0
AS
BEGIN
    DECLARE @First INT = 0
    DECLARE @Agent NVARCHAR(200)
    IF EXISTS (SELECT 1 FROM Client_chat_Login WHERE Sessionid = @Sessionid) SET @First = 1
    IF @CID = 0 SELECT @CID = CID FROM Client_chat_Login WHERE Sessionid = @Sessionid
    IF NOT EXISTS (SELECT 1 FROM Chat_Mapping_Master WHERE Sessionid = @Sessionid)
    BEGIN
        SELECT TOP 1 @Agent = AgentSessionid FROM Chat_Mapping_Master P WHERE Sessionid IS NULL AND ISNULL(Agent_Connectionid, '') <> ''
            AND NOT EXISTS (SELECT 1 FROM Chat_Mapping_Master C WHERE C.AgentSessionid = P.AgentSessionid AND C.Sessionid IS NOT NULL) ORDER BY CreateDate, Id
        IF @Agent IS NOT NULL
            INSERT INTO Chat_Mapping_Master (AgentSessionid, Agent_Connectionid, Agent_name, Sessionid, CreateDate)
            SELECT AgentSessionid, Agent_Connectionid, Agent_name, @Sessionid, GETDATE() FROM Chat_Mapping_Master WHERE AgentSessionid = @Agent AND Sessionid IS NULL
    END
    SELECT TOP 1 M.AgentSessionid, M.Agent_Connectionid, C.Process_Id PID, C.Campaign_Id CID, C.Campaign_Name, @First FirstFBMsgFlag
    FROM Chat_Mapping_Master M JOIN Campaign_Master C ON C.Campaign_Id = @CID WHERE M.Sessionid = @Sessionid
END
GO
-- Saves the agent's disposition in process @PID's tables, ends the chat and returns the new Log_Id.
CREATE PROCEDURE dbo.sp_INSERTRecordForOmin @PID INT, @PhoneNo NVARCHAR(50), @EmailID NVARCHAR(200), @AgentName NVARCHAR(200), @StartTime NVARCHAR(50),
    @ClientId NVARCHAR(200), @Disposition NVARCHAR(200), @AgenteSessionID NVARCHAR(200), @BreakType NVARCHAR(200), @ClientName NVARCHAR(200), @CID INT,
    @Remarks NVARCHAR(MAX), @IsRemarks NVARCHAR(10)
AS
BEGIN
    DECLARE @ChatType NVARCHAR(50) = ''
    SELECT @ChatType = ChatType FROM Client_chat_Login WHERE Sessionid = @ClientId
    DECLARE @CallType NVARCHAR(20) = CASE LOWER(@ChatType) WHEN 'facebook' THEN 'FB CHAT' WHEN 'fb' THEN 'FB CHAT' WHEN 'twitter' THEN 'TWITTER'
        WHEN 'whatsapp' THEN 'WHATSAPP' ELSE 'CHAT' END
    DELETE FROM Chat_Mapping_Master WHERE Sessionid = @ClientId
    INSERT INTO Client_chat_Login_log (id, Emailid, Name, Connection_id, Sessionid, StartDate, EndDate, Phone, URL, Notes, CID, ChatType)
    SELECT id, Emailid, Name, Connection_id, Sessionid, StartDate, GETDATE(), Phone, URL, Notes, CID, ChatType FROM Client_chat_Login WHERE Sessionid = @ClientId
    DELETE FROM Client_chat_Login WHERE Sessionid = @ClientId
    DECLARE @P NVARCHAR(20) = CAST(@PID AS NVARCHAR(20))
    DECLARE @Sql NVARCHAR(MAX) = N'DECLARE @Master INT
        SELECT TOP 1 @Master = Master_Id FROM Process_' + @P + '_Master WHERE (Phone_No = @PhoneNo AND @PhoneNo <> '''') OR (SAN_EMAIL_ID = @EmailID AND @EmailID <> '''')
        IF @Master IS NULL
        BEGIN
            INSERT INTO Process_' + @P + '_Master (SAN_Caller_Name, Phone_No, SAN_EMAIL_ID) VALUES (@ClientName, @PhoneNo, @EmailID)
            SET @Master = SCOPE_IDENTITY()
        END
        IF NOT EXISTS (SELECT 1 FROM Process_' + @P + '_OmniChannel WHERE Channel_Id = @ClientId)
            INSERT INTO Process_' + @P + '_OmniChannel (Master_Id, Channel_Id, UserName, Email_Id) VALUES (@Master, @ClientId, @ClientName, @EmailID)
        INSERT INTO PROCESS_' + @P + '_Log (Master_Id, CID, CallType, CallStatus, Start_Time, Agent_Name, AgentSessionid, Remarks)
            VALUES (@Master, @CID, @CallType, @Disposition, @StartTime, @AgentName, @AgenteSessionID, @Remarks)
        DECLARE @LogId INT = SCOPE_IDENTITY()
        UPDATE process_' + @P + '_Omni SET LogID = @LogId WHERE session_id = @ClientId AND LogID IS NULL
        SELECT @LogId Log_Id'
    EXEC sp_executesql @Sql, N'@PhoneNo NVARCHAR(50), @EmailID NVARCHAR(200), @ClientName NVARCHAR(200), @ClientId NVARCHAR(200), @CID INT, @CallType NVARCHAR(20),
        @Disposition NVARCHAR(200), @StartTime NVARCHAR(50), @AgentName NVARCHAR(200), @AgenteSessionID NVARCHAR(200), @Remarks NVARCHAR(MAX)',
        @PhoneNo = @PhoneNo, @EmailID = @EmailID, @ClientName = @ClientName, @ClientId = @ClientId, @CID = @CID, @CallType = @CallType,
        @Disposition = @Disposition, @StartTime = @StartTime, @AgentName = @AgentName, @AgenteSessionID = @AgenteSessionID, @Remarks = @Remarks
END
GO
