-- The vendor's remote database, for the SQL Server stand-in: releases, their scripts, files and DLL packages.
CREATE TABLE Releases (VersionNo INTEGER PRIMARY KEY, ReleaseDate TEXT, DATA TEXT);
CREATE TABLE GuiData (VersionNo INTEGER, GuiData_Content BLOB, Guidata_path TEXT, Guidata_filename TEXT);
CREATE TABLE DllData (dlldata_Content BLOB, dlldata_path TEXT, dlldata_filename TEXT);
CREATE TABLE Procedures (Name TEXT, Condition TEXT, Body TEXT);
INSERT INTO Procedures VALUES
('USP_GetAllVersionNo', '1', 'SELECT VersionNo, ReleaseDate FROM Releases ORDER BY VersionNo;
    SELECT MAX(VersionNo) AS VersionNo FROM Releases'),
('Usp_allScriptGet', '1', 'SELECT VersionNo, DATA FROM Releases WHERE VersionNo > CAST(@currVersion AS INTEGER) ORDER BY VersionNo'),
('USP_GuiData', '1', 'SELECT GuiData_Content, Guidata_path, Guidata_filename FROM GuiData
    WHERE VersionNo > CAST(@currVersion AS INTEGER) ORDER BY VersionNo'),
('Usp_dllget', '1', 'SELECT dlldata_Content, dlldata_path, dlldata_filename FROM DllData');
INSERT INTO Releases VALUES (1, '2026-01-15', ''), (2, '2026-06-01', 'CREATE TABLE ReleaseNotes (VersionNo INTEGER, Note TEXT);
GO
INSERT INTO ReleaseNotes VALUES (2, ''Release 2'');');
INSERT INTO GuiData VALUES (2, CAST('<h1>Release 2</h1>' AS BLOB), '/GUI/', 'Home.html');
