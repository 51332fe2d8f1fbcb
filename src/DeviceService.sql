CREATE TABLE dbo.DeviceService (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Time datetime,
    Name nvarchar(255),
    UserName nvarchar(255),
    IsAdmin nvarchar(10),
    ComputerName nvarchar(255),
    Model nvarchar(255),
    CPU nvarchar(255),
    GPU nvarchar(255),
    Board nvarchar(255),
    RAM int,
    SeriRAM nvarchar(255),
    DiskComputer nvarchar(255),
    MAC nvarchar(50),
    AppList nvarchar(max),
    DiskInfor nvarchar(max),
    IP nvarchar(255)
);
