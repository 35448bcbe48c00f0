-- Sample data for the example, run by the stand-in SQL Server (SQLite dialect).
CREATE TABLE Customers
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code nvarchar(10) NOT NULL,
    Name nvarchar(50) NULL,
    CreatedUtc datetime NOT NULL
)
GO
CREATE UNIQUE INDEX IX_Customers_Code ON Customers (Code)
GO
INSERT INTO Customers (Code, Name, CreatedUtc) VALUES ('ALFKI', 'Alfreds', '2024-01-02 10:00:00');
INSERT INTO Customers (Code, Name, CreatedUtc) VALUES ('BERGS', 'Berglunds', '2024-02-03 11:30:00');
INSERT INTO Customers (Code, Name, CreatedUtc) VALUES ('CACTU', NULL, '2024-03-04 12:45:00');
INSERT INTO UTCTableColumns (TableName, ColumnName) VALUES ('Customers', 'CreatedUtc');
GO
