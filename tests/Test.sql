CREATE TABLE Customers (Id INTEGER PRIMARY KEY AUTOINCREMENT, Code nvarchar(10) NOT NULL, Name nvarchar(50) NULL, CreatedUtc datetime NOT NULL)
GO
CREATE UNIQUE INDEX IX_Customers_Code ON Customers (Code)
GO
CREATE UNIQUE INDEX IX_Customers_Id ON Customers (Id)
GO
CREATE UNIQUE INDEX IX_Customers_Name_Created ON Customers (Name, CreatedUtc)
GO
INSERT INTO Customers (Code, Name, CreatedUtc) VALUES ('A', 'Anna', '2024-01-02 10:00:00');
INSERT INTO Customers (Code, Name, CreatedUtc) VALUES ('B', NULL, '2024-02-03 11:30:00');
CREATE TABLE Items (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(20) NULL);
INSERT INTO Items (Name) VALUES ('one'), ('two'), ('three'), ('four');
CREATE TABLE Events (Id INTEGER PRIMARY KEY, At datetime NULL);
CREATE TABLE Notes (Id INTEGER PRIMARY KEY, At datetime NULL);
INSERT INTO Events VALUES (1, NULL);
INSERT INTO Notes VALUES (1, NULL);
INSERT INTO UTCTableColumns (TableName, ColumnName) VALUES ('Customers', 'CreatedUtc'), ('Events', 'At');
GO
CREATE PROCEDURE [UpdateCustomer] @Id int, @Name nvarchar(50), @OriginalName nvarchar(50), @NullMapper_OriginalName int
AS UPDATE Customers SET Name = @Name WHERE Id = @Id AND ((@NullMapper_OriginalName = 1 AND Name IS NULL) OR Name = @OriginalName)
GO
