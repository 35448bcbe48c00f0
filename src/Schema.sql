-- The database objects that SqlAccessProvider calls. Batches are separated by GO.

-- IndexName and ColumnName of each unique index of a table (ApplyUniqueIndexes).
CREATE PROCEDURE [GetUniqueIndexes]
    @TableName nvarchar(128)
AS
SELECT i.name AS IndexName, c.name AS ColumnName
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = OBJECT_ID(@TableName) AND i.is_unique = 1 AND ic.is_included_column = 0
ORDER BY i.index_id
GO

-- The columns that hold UTC times (ApplyUTCDateTimeProperty).
CREATE TABLE UTCTableColumns
(
    TableName nvarchar(128) NOT NULL,
    ColumnName nvarchar(128) NOT NULL
)
GO

CREATE PROCEDURE [GetUTCTableColumns]
AS
SELECT TableName, ColumnName FROM UTCTableColumns
GO
