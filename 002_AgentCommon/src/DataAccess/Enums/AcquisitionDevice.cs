namespace GalneZo.Common.DataAccess
{
    public enum AcquisitionDevice : short
    {
        Simulation = 1,
        FileImport = 2,
        Twain = 3,
        GenericIntraoralCamera = 4,
        DexisPlatinum = 5,
        DexisDexcam3 = 6,
        SoProActeon = 7,
        DigitalDocIris = 8,
        PlanmecaProSensor = 9,
        PlanmecaProMax = 10,
        E2VIntraoral = 11,
        GendexGxs700 = 12,
        PhosphorPlateSimulation = 13,
        ScanX = 14,
        VisualixGxs = 15,
        VisualixEhd = 16,
        DigeXam = 17,
        Op30 = 18,
        Op300 = 19,
        Orthoralix = 20,
        Gxdp300 = 21,
        Gxdp700 = 22,
        InstruOrigo = 23,
        KavoSeOne = 24,
        Gxps500 = 25,
        InstruExpress = 26,
        KavoSe = 27,
        DenoptixQst = 28,
        SoProPsPix = 29,
        SchickCdrElite = 30,
        SoProSoPix = 31,
        DigoraOptime = 32,
        CarestreamRvg = 33,
        DexisSoftware = 34,
        GalneZoHD1 = 35,
        Schick33 = 36,
        ProgenyClearVision = 37,
        Hamamatsu = 38,
        PhosphorPlateFileImport = 39,
        RomexisSoftware = 40,
        SidexisSoftware = 41,
        VistaScan = 42,
        DexisDexcam4 = 43,
        DexisCariVu = 44,
        DtxStudioSoftware = 45,
        GxPicture = 46,
        Owandy = 47,
        Morita = 48,
        JMoritaSoftware = 49,
        CarestreamSoftware = 50,
        ShadewaveSoftware = 51,
        VatechSoftware = 52,
        DCAir = 53,
        ClioPrime = 54,
        ImageWorksSoftware = 55,
        JazzSolo = 56,
        GEM = 57,
        CARINA = 58,
        XDR = 59,
        LegacyCaptureDevice = 60,
        KavoDevices = 61,
        Duo = 62,
        CarestreamCS7600 = 63,
        SironaIOSS = 64,
        Handy = 65,
        SoProSoPixGen2 = 66,
        VixWinSoftware = 67,
        iTeroSoftware = 68,
        Vatech = 69,
        ActeonAisSoftware = 70,
        GxPicturePhosphorPlate = 71,
        GxPictureSensor = 72,
        iRayPluto = 73,
        Acuity = 74,
        PrexionSoftware = 75,
        DSCoreSoftware = 76,
        DexisSensors = 77,
    }

    public enum AuditAction : short
    {
        PatientImagesViewed = 1,
        ExamAdded = 2,
        ExamModified = 3,
        ExamArchived = 4,
        ExamDeleted = 5,
        ExamImageAdded = 6,
        ExamImageModified = 7,
        ExamImageArchived = 8,
        ExamImageDeleted = 9,
        ExamReassigned = 10,
        ExamImageReassigned = 11,
        PatientAdded = 12,
        PatientModified = 13,
        ExamImageGradeAdded = 14,
        ExamImageGradeModified = 15,
        ExamImageGradeDeleted = 16,
        ExamImageCustomFilterLevelAdded = 17,
        ExamImageCustomFilterLevelModified = 18,
        ExamImageJustificationAdded = 19,
        ExamImageJustificationModified = 20,
        ExamImageJustificationDeleted = 21,
        ExamExported = 22,
        ExamPrinted = 23,
        ExamImageExported = 24,
        ExamImagePrinted = 25
    }

    /// <summary>
    /// The dataprovider to use.
    /// </summary>
    public enum DataProvider
    {
        /// <summary>
        /// The MSSQL dataabse.
        /// </summary>
        MSSQL,

        /// <summary>
        /// PSQL (PostgreSQL) database.
        /// </summary>
        Postgresql,

        /// <summary>
        /// The VistaDB database.
        /// </summary>
        VistaDB,
    }

    public enum ExamCategory : short
    {
        Mixed = 1,
        IntraoralXray = 2,
        IntraoralColor = 3,
        ExtraoralXray = 4,
        ExtraoralColor = 5,
        ThreeDeeModel = 6,
        ThreeDeeVolume = 7,
    }

    public enum Filter : short
    {
        None = 1,
        EntireImage = 2,
        ForPerio = 3,
        ForEndo = 4,
        Custom = 5,
    }

    public enum Format : short
    {
        Png = 1,
        Jpeg = 2,
        Ply = 3,
        Stl = 4,
        Dcm = 5,
        Zip = 6
    }

    public enum Grade : short
    {
        A = 1,
        N = 2
    }

    public enum ImageCategory : short
    {
        DigitalSensor = 1,
        IntraoralCamera = 2,
        Panoramic = 3,
        Cephalometric = 4,
        DigitalCamera = 5,
        ThreeDeeModel = 6,
        PhosphorPlate = 7,
        ThreeDeeVolume = 8
    }

    public enum Rotation : short
    {
        None = 1,
        Rotate90 = 2,
        Rotate180 = 3,
        Rotate270 = 4,
    }

    public enum Template : short
    {
        None = 1,
        FmxEighteen = 2,
        FmxTwentyOne = 3,
        BitewingTwo = 4,
        BitewingFour = 5,
        BitewingTwoPeriapicalTwo = 6,
        BitewingFourPeriapicalTwo = 7,
        BitewingFourPeriapicalFour = 8,
        BitewingSeven = 9,
        BitewingTwoOcclusalTwo = 10,
        BitewingFourPeriapicalSix = 11,
        BitewingSevenPeriapicalThreeMaxillary = 12,
        BitewingSevenPeriapicalThreeMandibular = 13,
        BitewingFourPeriapicalThreeMaxillary = 14,
        BitewingFourPeriapicalThreeMandibular = 15,
        PeriapicalThreeMaxillary = 16,
        PeriapicalThreeMandibular = 17,
        BitewingFourPeriapicalFourAlternate = 18,
        Custom = 19,
        BitewingTwoCenter = 20,
        BitewingTwoLeft = 21,
        BitewingTwoRight = 22,
    }
}
