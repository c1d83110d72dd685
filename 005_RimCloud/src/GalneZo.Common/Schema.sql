-- GalneZo.Common schema for PostgreSQL (run by DataStore.RunSqlScript). Identifiers are unquoted on purpose
-- On VistaDB, RunSqlScript also runs the /* VistaDB: ... */ lines and skips the batches with EXECUTE (the sequences):
-- each table is made by its VistaDB lines, with identity keys, and the PostgreSQL CREATE TABLE IF NOT EXISTS then finds it.
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET timezone TO %L', current_database(), 'UTC'); END $$;

DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_Organization AS integer'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_Location'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_OnlineUser'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_Provider'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_Patient'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_Exam'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_ExamImage'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_ExamImageCustomFilterLevel'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_ExamImageGrade'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_ExamImageJustification'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_VolumeWorkup'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_Audit'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_CustomTemplate'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_CustomTemplateOrder'; END $$;
DO $$ BEGIN EXECUTE 'CREATE SEQUENCE IF NOT EXISTS seq_FavoriteProcedure'; END $$;

/* VistaDB: CREATE TABLE Organization ( */
/* VistaDB:     OrganizationID INT NOT NULL PRIMARY KEY, */
/* VistaDB:     Alias NTEXT NOT NULL, */
/* VistaDB:     Name NTEXT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS Organization (
    OrganizationID integer NOT NULL PRIMARY KEY,
    Alias text NOT NULL,
    Name text NOT NULL
);

/* VistaDB: CREATE TABLE ExternalOrganization ( */
/* VistaDB:     ExternalID NTEXT NOT NULL, */
/* VistaDB:     OrganizationID INT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExternalOrganization (
    ExternalID text NOT NULL,
    OrganizationID integer NOT NULL
);

/* VistaDB: CREATE TABLE Location ( */
/* VistaDB:     LocationID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     Alias NTEXT NOT NULL, */
/* VistaDB:     Name NTEXT NOT NULL, */
/* VistaDB:     Timezone NTEXT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS Location (
    LocationID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    Alias text NOT NULL,
    Name text NOT NULL,
    Timezone text NOT NULL
);

/* VistaDB: CREATE TABLE ExternalLocation ( */
/* VistaDB:     ExternalID NTEXT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExternalLocation (
    ExternalID text NOT NULL,
    LocationID bigint NOT NULL
);

/* VistaDB: CREATE TABLE OnlineUser ( */
/* VistaDB:     OnlineUserID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     Email NTEXT NOT NULL, */
/* VistaDB:     FirstName NTEXT NULL, */
/* VistaDB:     LastName NTEXT NULL, */
/* VistaDB:     Username NTEXT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS OnlineUser (
    OnlineUserID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    Email text NOT NULL,
    FirstName text NULL,
    LastName text NULL,
    Username text NOT NULL
);

/* VistaDB: CREATE TABLE ExternalOnlineUser ( */
/* VistaDB:     ExternalID NTEXT NOT NULL, */
/* VistaDB:     OnlineUserID BIGINT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExternalOnlineUser (
    ExternalID text NOT NULL,
    OnlineUserID bigint NOT NULL
);

/* VistaDB: CREATE TABLE Provider ( */
/* VistaDB:     ProviderID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     FirstName NTEXT NULL, */
/* VistaDB:     MiddleName NTEXT NULL, */
/* VistaDB:     LastName NTEXT NULL, */
/* VistaDB:     Title NTEXT NULL, */
/* VistaDB:     ShortName NTEXT NULL, */
/* VistaDB:     IsHidden BIT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS Provider (
    ProviderID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    FirstName text NULL,
    MiddleName text NULL,
    LastName text NULL,
    Title text NULL,
    ShortName text NULL,
    IsHidden boolean NOT NULL
);

/* VistaDB: CREATE TABLE ExternalProvider ( */
/* VistaDB:     ExternalID NTEXT NOT NULL, */
/* VistaDB:     ProviderID BIGINT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExternalProvider (
    ExternalID text NOT NULL,
    ProviderID bigint NOT NULL
);

/* VistaDB: CREATE TABLE Patient ( */
/* VistaDB:     PatientID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     FirstName NTEXT NOT NULL, */
/* VistaDB:     MiddleName NTEXT NULL, */
/* VistaDB:     LastName NTEXT NOT NULL, */
/* VistaDB:     PreferredName NTEXT NULL, */
/* VistaDB:     Title NTEXT NULL, */
/* VistaDB:     NameSuffix NTEXT NULL, */
/* VistaDB:     Gender NTEXT NULL, */
/* VistaDB:     DateOfBirth DATETIME NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS Patient (
    PatientID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    FirstName text NOT NULL,
    MiddleName text NULL,
    LastName text NOT NULL,
    PreferredName text NULL,
    Title text NULL,
    NameSuffix text NULL,
    Gender text NULL,
    DateOfBirth timestamptz NULL
);

/* VistaDB: CREATE TABLE ExternalPatient ( */
/* VistaDB:     ExternalID NTEXT NOT NULL, */
/* VistaDB:     PatientID BIGINT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExternalPatient (
    ExternalID text NOT NULL,
    PatientID bigint NOT NULL
);

/* VistaDB: CREATE TABLE CustomTemplate ( */
/* VistaDB:     CustomTemplateID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     OnlineUserID BIGINT NULL, */
/* VistaDB:     ExamCategoryID SMALLINT NOT NULL, */
/* VistaDB:     Name NTEXT NOT NULL, */
/* VistaDB:     ProcedureCode NTEXT NULL, */
/* VistaDB:     ProcedureOptions NTEXT NOT NULL, */
/* VistaDB:     Template NTEXT NOT NULL, */
/* VistaDB:     IsHidden BIT NOT NULL DEFAULT 0 */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS CustomTemplate (
    CustomTemplateID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    OnlineUserID bigint NULL,
    ExamCategoryID smallint NOT NULL,
    Name text NOT NULL,
    ProcedureCode text NULL,
    ProcedureOptions text NOT NULL,
    Template text NOT NULL,
    IsHidden boolean NOT NULL DEFAULT false
);

/* VistaDB: CREATE TABLE CustomTemplateOrder ( */
/* VistaDB:     CustomTemplateOrderID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     TemplateID SMALLINT NOT NULL, */
/* VistaDB:     CustomTemplateID BIGINT NULL, */
/* VistaDB:     Name NTEXT NOT NULL, */
/* VistaDB:     CustomOrder NTEXT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS CustomTemplateOrder (
    CustomTemplateOrderID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    TemplateID smallint NOT NULL,
    CustomTemplateID bigint NULL,
    Name text NOT NULL,
    CustomOrder text NOT NULL
);

/* VistaDB: CREATE TABLE FavoriteProcedure ( */
/* VistaDB:     FavoriteProcedureID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     Name NTEXT NOT NULL, */
/* VistaDB:     ProcedureCode NTEXT NULL, */
/* VistaDB:     CustomTemplateID BIGINT NULL, */
/* VistaDB:     Code NTEXT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS FavoriteProcedure (
    FavoriteProcedureID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    Name text NOT NULL,
    ProcedureCode text NULL,
    CustomTemplateID bigint NULL,
    Code text NULL
);

/* VistaDB: CREATE TABLE Exam ( */
/* VistaDB:     ExamID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     OnlineUserID BIGINT NOT NULL, */
/* VistaDB:     ProviderID BIGINT NOT NULL, */
/* VistaDB:     PatientID BIGINT NOT NULL, */
/* VistaDB:     ExamCategoryID SMALLINT NOT NULL, */
/* VistaDB:     TemplateID SMALLINT NOT NULL, */
/* VistaDB:     CustomTemplateID BIGINT NULL, */
/* VistaDB:     Name NTEXT NOT NULL, */
/* VistaDB:     ProcedureCode NTEXT NULL, */
/* VistaDB:     ExamDate DATETIME NOT NULL, */
/* VistaDB:     Timezone NTEXT NOT NULL, */
/* VistaDB:     IsDeleted BIT NOT NULL DEFAULT 0, */
/* VistaDB:     IsHidden BIT NOT NULL DEFAULT 0 */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS Exam (
    ExamID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    OnlineUserID bigint NOT NULL,
    ProviderID bigint NOT NULL,
    PatientID bigint NOT NULL,
    ExamCategoryID smallint NOT NULL,
    TemplateID smallint NOT NULL,
    CustomTemplateID bigint NULL,
    Name text NOT NULL,
    ProcedureCode text NULL,
    ExamDate timestamptz NOT NULL,
    Timezone text NOT NULL,
    IsDeleted boolean NOT NULL DEFAULT false,
    IsHidden boolean NOT NULL DEFAULT false
);

/* VistaDB: CREATE TABLE ExamImage ( */
/* VistaDB:     ExamImageID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     OnlineUserID BIGINT NOT NULL, */
/* VistaDB:     PatientID BIGINT NOT NULL, */
/* VistaDB:     ExamID BIGINT NOT NULL, */
/* VistaDB:     ImageCategoryID SMALLINT NOT NULL, */
/* VistaDB:     AcquisitionDeviceID SMALLINT NOT NULL, */
/* VistaDB:     RotationID SMALLINT NOT NULL, */
/* VistaDB:     Image_FormatID SMALLINT NOT NULL, */
/* VistaDB:     Thumbnail_FormatID SMALLINT NOT NULL, */
/* VistaDB:     FilterID SMALLINT NOT NULL, */
/* VistaDB:     AcquisitionDate DATETIME NOT NULL, */
/* VistaDB:     Timezone NTEXT NOT NULL, */
/* VistaDB:     ToothNumbers NTEXT NOT NULL, */
/* VistaDB:     AcquisitionDeviceAttributes NTEXT NOT NULL, */
/* VistaDB:     ImagePath NTEXT NOT NULL, */
/* VistaDB:     ImageWidth INT NOT NULL, */
/* VistaDB:     ImageHeight INT NOT NULL, */
/* VistaDB:     ImageHash NTEXT NOT NULL, */
/* VistaDB:     ThumbnailPath NTEXT NOT NULL, */
/* VistaDB:     ThumbnailWidth INT NOT NULL, */
/* VistaDB:     ThumbnailHeight INT NOT NULL, */
/* VistaDB:     TemplateIndex INT NULL, */
/* VistaDB:     IsGrayscale BIT NOT NULL, */
/* VistaDB:     IsFlipped BIT NOT NULL DEFAULT 0, */
/* VistaDB:     IsMirrored BIT NOT NULL DEFAULT 0, */
/* VistaDB:     AdditionalRotation SMALLINT NOT NULL DEFAULT 0, */
/* VistaDB:     IsInverted BIT NOT NULL DEFAULT 0, */
/* VistaDB:     Gamma FLOAT NOT NULL DEFAULT 1, */
/* VistaDB:     Contrast INT NOT NULL DEFAULT 0, */
/* VistaDB:     BlackLevel SMALLINT NOT NULL DEFAULT 0, */
/* VistaDB:     WhiteLevel SMALLINT NOT NULL DEFAULT 255, */
/* VistaDB:     Annotations NTEXT NULL, */
/* VistaDB:     CalibrationLine NTEXT NULL, */
/* VistaDB:     CalibrationValue FLOAT NULL, */
/* VistaDB:     CalibratedPixelSize FLOAT NULL, */
/* VistaDB:     Measurements NTEXT NULL, */
/* VistaDB:     IsHidden BIT NOT NULL DEFAULT 0, */
/* VistaDB:     IsDeleted BIT NOT NULL DEFAULT 0, */
/* VistaDB:     AnalysisID NTEXT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExamImage (
    ExamImageID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    OnlineUserID bigint NOT NULL,
    PatientID bigint NOT NULL,
    ExamID bigint NOT NULL,
    ImageCategoryID smallint NOT NULL,
    AcquisitionDeviceID smallint NOT NULL,
    RotationID smallint NOT NULL,
    Image_FormatID smallint NOT NULL,
    Thumbnail_FormatID smallint NOT NULL,
    FilterID smallint NOT NULL,
    AcquisitionDate timestamptz NOT NULL,
    Timezone text NOT NULL,
    ToothNumbers text NOT NULL,
    AcquisitionDeviceAttributes text NOT NULL,
    ImagePath text NOT NULL,
    ImageWidth integer NOT NULL,
    ImageHeight integer NOT NULL,
    ImageHash text NOT NULL,
    ThumbnailPath text NOT NULL,
    ThumbnailWidth integer NOT NULL,
    ThumbnailHeight integer NOT NULL,
    TemplateIndex integer NULL,
    IsGrayscale boolean NOT NULL,
    IsFlipped boolean NOT NULL DEFAULT false,
    IsMirrored boolean NOT NULL DEFAULT false,
    AdditionalRotation smallint NOT NULL DEFAULT 0,
    IsInverted boolean NOT NULL DEFAULT false,
    Gamma double precision NOT NULL DEFAULT 1,
    Contrast integer NOT NULL DEFAULT 0,
    BlackLevel smallint NOT NULL DEFAULT 0,
    WhiteLevel smallint NOT NULL DEFAULT 255,
    Annotations text NULL,
    CalibrationLine text NULL,
    CalibrationValue double precision NULL,
    CalibratedPixelSize double precision NULL,
    Measurements text NULL,
    IsHidden boolean NOT NULL DEFAULT false,
    IsDeleted boolean NOT NULL DEFAULT false,
    AnalysisID text NULL
);

/* VistaDB: CREATE TABLE ExamImageCustomFilterLevel ( */
/* VistaDB:     ExamImageCustomFilterLevelID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     ExamImageID BIGINT NOT NULL, */
/* VistaDB:     FilterLevel INT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExamImageCustomFilterLevel (
    ExamImageCustomFilterLevelID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    FilterLevel integer NOT NULL
);

/* VistaDB: CREATE TABLE ExamImageGrade ( */
/* VistaDB:     ExamImageGradeID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     ExamImageID BIGINT NOT NULL, */
/* VistaDB:     GradeID SMALLINT NOT NULL, */
/* VistaDB:     Comment NTEXT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExamImageGrade (
    ExamImageGradeID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    GradeID smallint NOT NULL,
    Comment text NOT NULL
);

/* VistaDB: CREATE TABLE ExamImageJustification ( */
/* VistaDB:     ExamImageJustificationID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     ExamImageID BIGINT NOT NULL, */
/* VistaDB:     Justification NTEXT NOT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS ExamImageJustification (
    ExamImageJustificationID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    Justification text NOT NULL
);

/* VistaDB: CREATE TABLE VolumeWorkup ( */
/* VistaDB:     VolumeWorkupID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     ExamImageID BIGINT NOT NULL, */
/* VistaDB:     Name NTEXT NOT NULL, */
/* VistaDB:     Workup NTEXT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS VolumeWorkup (
    VolumeWorkupID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    Name text NOT NULL,
    Workup text NULL
);

/* VistaDB: CREATE TABLE Audit ( */
/* VistaDB:     AuditID BIGINT IDENTITY(1,1) PRIMARY KEY, */
/* VistaDB:     OrganizationID INT NOT NULL, */
/* VistaDB:     LocationID BIGINT NOT NULL, */
/* VistaDB:     OnlineUserID BIGINT NOT NULL, */
/* VistaDB:     PatientID BIGINT NOT NULL, */
/* VistaDB:     AuditActionID SMALLINT NOT NULL, */
/* VistaDB:     AuditDate DATETIME NOT NULL, */
/* VistaDB:     Timezone NTEXT NOT NULL, */
/* VistaDB:     AdditionalInfo NTEXT NULL */
/* VistaDB: ); */
CREATE TABLE IF NOT EXISTS Audit (
    AuditID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    OnlineUserID bigint NOT NULL,
    PatientID bigint NOT NULL,
    AuditActionID smallint NOT NULL,
    AuditDate timestamptz NOT NULL,
    Timezone text NOT NULL,
    AdditionalInfo text NULL
);

CREATE TABLE IF NOT EXISTS ConvertedPatient (
    ConvertedPatientID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    PatientID bigint NOT NULL,
    ExternalID text NOT NULL,
    ExternalSystemID text NOT NULL,
    ConversionDate timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS ConvertedExam (
    ConvertedExamID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    PatientID bigint NOT NULL,
    ExamID bigint NOT NULL,
    ExamCategoryID smallint NOT NULL,
    ExamDate timestamptz NOT NULL,
    ExternalID text NOT NULL,
    ExternalSystemID text NOT NULL,
    ConversionDate timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS ConvertedExamImage (
    ConvertedExamImageID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    PatientID bigint NOT NULL,
    ExamID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    ImageCategoryID smallint NOT NULL,
    AcquisitionDate timestamptz NOT NULL,
    ExternalID text NOT NULL,
    ExternalSystemID text NOT NULL,
    ConversionDate timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS ShardConfiguration (
    ConfigurationName text NOT NULL,
    ConfigurationValue text NOT NULL
);
