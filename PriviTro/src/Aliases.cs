// Old names of classes that stand under a fuller name now.
global using MyDrivePath = PriviTro.PriviTroPath;
global using PriviTroCmd = PriviTro.MyDriveCmd;
global using ApiDriveCommand = PriviTro.DriveCommand;
