-- The client's local database, for the SQL Server stand-in: the client's version and the received scripts.
CREATE TABLE Client (ClientName TEXT, clientversionno INTEGER);
CREATE TABLE Scripts (VersionNo INTEGER PRIMARY KEY, DATA TEXT, Applied INTEGER DEFAULT 0);
CREATE TABLE Procedures (Name TEXT, Condition TEXT, Body TEXT);
INSERT INTO Procedures VALUES
('USP_GetCurrentVersionNoClient', '1', 'SELECT ClientName, clientversionno FROM Client'),
('Usp_Scriptinsert', '1', 'INSERT OR REPLACE INTO Scripts (VersionNo, DATA) SELECT * FROM temp.targetudt; SELECT 0'),
('Usp_ScriptGET', '@flag IS NULL', 'SELECT DATA FROM Scripts WHERE Applied = 0 ORDER BY VersionNo'),
('Usp_ScriptGET', '@flag = ''S''', 'UPDATE Client SET clientversionno =
    COALESCE((SELECT MAX(VersionNo) FROM Scripts WHERE Applied = 0), clientversionno);
    UPDATE Scripts SET Applied = 1; SELECT 0');
INSERT INTO Client VALUES ('Contoso client', 1);
