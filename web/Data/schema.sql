-- The database of the web application (SQLite). Dates are stored as 'yyyy-MM-dd HH:mm:ss' text in UTC.

-- Technicians: the sign-in stand-in signs in by Name; LanguageId is a translatId of TrackIt.Core.Localization.
CREATE TABLE Technician (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE, FullName TEXT, LanguageId INTEGER, IsEnabled INTEGER NOT NULL DEFAULT 1);

-- Lookup lists served by the entity cache; columns bear the entities' property names.
CREATE TABLE WorkOrderStatus (Id INTEGER PRIMARY KEY, LocalizedName TEXT NOT NULL);
CREATE TABLE Priority (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Location (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Department (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE DepartmentNumber (Id INTEGER PRIMARY KEY, Number TEXT NOT NULL);
CREATE TABLE UserLookup (Id INTEGER PRIMARY KEY, LookupNumber INTEGER NOT NULL, Value TEXT NOT NULL);
CREATE TABLE WorkOrderType (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, ParentId INTEGER REFERENCES WorkOrderType (Id));
-- NoteType: 0 technician, 1 issue description, 2 resolution.
CREATE TABLE WorkOrderNoteCategory (Id INTEGER PRIMARY KEY, NoteType INTEGER NOT NULL, LocalizedDescription TEXT NOT NULL);
CREATE TABLE Network (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Vendor (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE ChangeManagementPolicy (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, IsEnabled INTEGER NOT NULL DEFAULT 1);
-- SystemAssetTypeId 2 is a computer.
CREATE TABLE AssetType (Id INTEGER PRIMARY KEY, LocalizedName TEXT NOT NULL, SystemAssetTypeId INTEGER NOT NULL DEFAULT 0, ParentId INTEGER REFERENCES AssetType (Id));

-- Records that lookups, grids, searches and reports read.
CREATE TABLE TIUser (UserId INTEGER PRIMARY KEY, FullName TEXT, Email TEXT, Department TEXT);
CREATE VIEW vTIUser$Lookup AS SELECT UserId, FullName FROM TIUser;
-- WorkStationStateId 1 is retired.
CREATE TABLE Asset (WS_NUM INTEGER PRIMARY KEY, Name TEXT, Description TEXT, WorkStationStateId INTEGER NOT NULL DEFAULT 0, tiuserid INTEGER REFERENCES TIUser (UserId));
CREATE VIEW vAsset$Lookup AS SELECT WS_NUM, Name AS DisplayName, WorkStationStateId, tiuserid FROM Asset;
CREATE TABLE PURCHASE (PONUM INTEGER PRIMARY KEY, Vendor TEXT, Description TEXT);
CREATE TABLE WorkOrder (Id INTEGER PRIMARY KEY, Summary TEXT, Requestor TEXT, Notes TEXT, Status TEXT, Respons TEXT, Priority INTEGER, Urgent INTEGER NOT NULL DEFAULT 0, DueDate DATETIME);
CREATE TABLE Incident (Id INTEGER PRIMARY KEY, Summary TEXT, Notes TEXT);
CREATE TABLE Solution (Id INTEGER PRIMARY KEY, Title TEXT, Description TEXT);
CREATE TABLE KnowledgeBaseArticle (Id INTEGER PRIMARY KEY, Title TEXT, Content TEXT);
CREATE TABLE LibraryItem (Id INTEGER PRIMARY KEY, Title TEXT, Description TEXT);
CREATE TABLE ChangeRequest (Id INTEGER PRIMARY KEY, Summary TEXT, Description TEXT);

-- Saved attachments of records; AttachmentType as in BaseAttachmentType (1 work order, 2 asset, ...).
CREATE TABLE Attachment (Id INTEGER PRIMARY KEY, AttachmentType INTEGER NOT NULL, EntityId INTEGER NOT NULL, Name TEXT NOT NULL, Size INTEGER NOT NULL,
    CreatedBy TEXT, CreationDate DATETIME NOT NULL, LastModifiedBy TEXT, LastModifiedDate DATETIME NOT NULL);

-- Grid views: Type is System, Shared or Local (a technician's own, with TechnicianId); Layout is the web layout JSON.
CREATE TABLE GridView (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, GridKey TEXT NOT NULL, MetaDataId INTEGER NOT NULL DEFAULT -1, Layout TEXT NOT NULL,
    Type TEXT NOT NULL, Version INTEGER NOT NULL DEFAULT 1, TechnicianId INTEGER REFERENCES Technician (Id), IsDefault INTEGER NOT NULL DEFAULT 0);
