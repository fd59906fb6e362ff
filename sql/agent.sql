-- The agent's own database (connection string ConAgent): the traffic log of the rows the CRUD actions receive.
IF OBJECT_ID('API_POST_TRAFFIC_LOG', 'U') IS NULL
CREATE TABLE API_POST_TRAFFIC_LOG (
    ID int NOT NULL,
    URL varchar(max),
    TB varchar(512),
    KET varchar(max),
    STATUS varchar(10),
    JENIS varchar(10),
    CREATEDDATE datetime,
    UPDATEDATE datetime,
    UPDATEBY varchar(100)
)
GO
IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[API_POST_TRAFFIC_LOG_C]') AND type in (N'P', N'PC'))
DROP PROCEDURE [dbo].[API_POST_TRAFFIC_LOG_C]
GO
CREATE PROCEDURE [dbo].[API_POST_TRAFFIC_LOG_C]
    @ID int,
    @URL varchar(max),
    @TB varchar(512),
    @KET varchar(max),
    @STATUS varchar(10),
    @JENIS varchar(10),
    @CREATEDDATE datetime,
    @UPDATEDATE datetime,
    @UPDATEBY varchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO API_POST_TRAFFIC_LOG (ID, URL, TB, KET, STATUS, JENIS, CREATEDDATE, UPDATEDATE, UPDATEBY)
    VALUES (@ID, @URL, @TB, @KET, @STATUS, @JENIS, @CREATEDDATE, @UPDATEDATE, @UPDATEBY);
END
GO
