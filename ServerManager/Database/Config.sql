-- Config: the AGAS station configuration, read as Config.dbo.Station.
CREATE TABLE dbo.Station (
    Version NVARCHAR(50) NULL
)
GO
