CREATE TABLE Sync (
    Version INT IDENTITY(1,1) PRIMARY KEY,
    ActionTable NVARCHAR(128) NOT NULL,
    ActionColumn NVARCHAR(128),
    ActionValue UNIQUEIDENTIFIER,
    ActionTime BIGINT,
    ActionUserId UNIQUEIDENTIFIER,
    ActionUserDeviceId UNIQUEIDENTIFIER,
    Action INT
);
