-- GalneZo.Common schema for PostgreSQL (run by DataStore.RunSqlScript). Identifiers are unquoted on purpose
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET timezone TO %L', current_database(), 'UTC'); END $$;

CREATE SEQUENCE IF NOT EXISTS seq_Organization AS integer;
CREATE SEQUENCE IF NOT EXISTS seq_Location;
CREATE SEQUENCE IF NOT EXISTS seq_OnlineUser;
CREATE SEQUENCE IF NOT EXISTS seq_Provider;
CREATE SEQUENCE IF NOT EXISTS seq_Patient;
CREATE SEQUENCE IF NOT EXISTS seq_Exam;
CREATE SEQUENCE IF NOT EXISTS seq_ExamImage;
CREATE SEQUENCE IF NOT EXISTS seq_ExamImageCustomFilterLevel;
CREATE SEQUENCE IF NOT EXISTS seq_ExamImageGrade;
CREATE SEQUENCE IF NOT EXISTS seq_ExamImageJustification;
CREATE SEQUENCE IF NOT EXISTS seq_VolumeWorkup;
CREATE SEQUENCE IF NOT EXISTS seq_Audit;
CREATE SEQUENCE IF NOT EXISTS seq_CustomTemplate;
CREATE SEQUENCE IF NOT EXISTS seq_CustomTemplateOrder;
CREATE SEQUENCE IF NOT EXISTS seq_FavoriteProcedure;

CREATE TABLE IF NOT EXISTS Organization (
    OrganizationID integer NOT NULL PRIMARY KEY,
    Alias text NOT NULL,
    Name text NOT NULL
);

CREATE TABLE IF NOT EXISTS ExternalOrganization (
    ExternalID text NOT NULL,
    OrganizationID integer NOT NULL
);

CREATE TABLE IF NOT EXISTS Location (
    LocationID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    Alias text NOT NULL,
    Name text NOT NULL,
    Timezone text NOT NULL
);

CREATE TABLE IF NOT EXISTS ExternalLocation (
    ExternalID text NOT NULL,
    LocationID bigint NOT NULL
);

CREATE TABLE IF NOT EXISTS OnlineUser (
    OnlineUserID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    Email text NOT NULL,
    FirstName text NULL,
    LastName text NULL,
    Username text NOT NULL
);

CREATE TABLE IF NOT EXISTS ExternalOnlineUser (
    ExternalID text NOT NULL,
    OnlineUserID bigint NOT NULL
);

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

CREATE TABLE IF NOT EXISTS ExternalProvider (
    ExternalID text NOT NULL,
    ProviderID bigint NOT NULL
);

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

CREATE TABLE IF NOT EXISTS ExternalPatient (
    ExternalID text NOT NULL,
    PatientID bigint NOT NULL
);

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

CREATE TABLE IF NOT EXISTS CustomTemplateOrder (
    CustomTemplateOrderID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    TemplateID smallint NOT NULL,
    CustomTemplateID bigint NULL,
    Name text NOT NULL,
    CustomOrder text NOT NULL
);

CREATE TABLE IF NOT EXISTS FavoriteProcedure (
    FavoriteProcedureID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    Name text NOT NULL,
    ProcedureCode text NULL,
    CustomTemplateID bigint NULL,
    Code text NULL
);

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

CREATE TABLE IF NOT EXISTS ExamImageCustomFilterLevel (
    ExamImageCustomFilterLevelID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    FilterLevel integer NOT NULL
);

CREATE TABLE IF NOT EXISTS ExamImageGrade (
    ExamImageGradeID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    GradeID smallint NOT NULL,
    Comment text NOT NULL
);

CREATE TABLE IF NOT EXISTS ExamImageJustification (
    ExamImageJustificationID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    Justification text NOT NULL
);

CREATE TABLE IF NOT EXISTS VolumeWorkup (
    VolumeWorkupID bigint NOT NULL PRIMARY KEY,
    OrganizationID integer NOT NULL,
    LocationID bigint NOT NULL,
    ExamImageID bigint NOT NULL,
    Name text NOT NULL,
    Workup text NULL
);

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
