/*
 * Maps single rows of the Provider and VolumeWorkup tables to objects, and defines the short-coded
 * enums stored alongside them. Each row object loads its whole row once in its constructor,
 * through TableRowBase, and then reads columns from that cached DataRow. Static methods on each
 * class run one-off queries, inserts, updates and deletes; each call gets its own connection and
 * command from DataStore. New ids are chosen by DataStore.DataProvider: a database sequence for
 * MSSQL and Postgresql, and for VistaDB either MAX+1 (Provider) or the identity value the insert
 * returns (VolumeWorkup).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Read-only view of one Provider row; values reflect the row as it was when the object was
    /// built, and its static methods write straight to the table without touching any loaded
    /// instance.
    /// </summary>
    public class Provider : TableRowBase
    {
        /// <summary>
        /// The base constructor queries the row at once, so constructing with an id that has no row
        /// throws instead of giving an empty object.
        /// </summary>
        public Provider(long id) : base(id)
        {
        }

        /// <summary>
        /// Returns the id handed to the constructor, not a value read back from the row.
        /// </summary>
        public long ProviderId
        {
            get { return Id; }
        }

        public int OrganizationId
        {
            // Direct unboxing cast, so it throws if the column is DBNull or comes back as any type
            // other than Int32.
            get { return (int)DataRow["OrganizationID"]; }
        }

        public string FirstName
        {
            // Passes string.Empty to DataStore.GetColumnData as the value to use when the column
            // is DBNull; the four string properties below follow the same pattern.
            get { return GetColumnData<string>("FirstName", string.Empty); }
        }

        public string MiddleName
        {
            get { return GetColumnData<string>("MiddleName", string.Empty); }
        }

        public string LastName
        {
            get { return GetColumnData<string>("LastName", string.Empty); }
        }

        public string Title
        {
            get { return GetColumnData<string>("Title", string.Empty); }
        }

        public string ShortName
        {
            get { return GetColumnData<string>("ShortName", string.Empty); }
        }

        public bool IsHidden
        {
            // Direct cast, so a DBNull IsHidden throws rather than reading as false.
            get { return (bool)DataRow["IsHidden"]; }
        }

        /// <summary>
        /// The base class formats this and PrimaryKeyName into its load and SetColumnData SQL, and
        /// it calls them from its constructor, so they must return constants that don't rely on
        /// Provider's own state.
        /// </summary>
        protected override string TableName => "Provider";

        protected override string PrimaryKeyName => "ProviderID";

        /// <summary>
        /// COUNT(1) gives 0 or the number of matching rows; Convert.ToInt32 accepts whatever
        /// numeric type the provider returns for it, and any nonzero count reads as true.
        /// </summary>
        public static bool DoesProviderExist(long providerId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("SELECT COUNT(1) FROM Provider WHERE ProviderID = @ProviderId", connection))
            {
                command.Parameters.AddWithValue("@ProviderId", providerId);
                connection.Open();
                var result = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();
                return result != 0;
            }
        }

        /// <summary>
        /// Inserts with a caller-chosen id and no check that the id is free; DoesProviderExist can
        /// be called first for that.
        /// </summary>
        public static void AddProvider(long providerId, int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection))
            {
                command.Parameters.AddWithValue("@ProviderId", providerId);
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                // The cast to object lets ?? join a string with DBNull.Value, so a null argument
                // is stored as SQL NULL; the same holds for the other string columns.
                command.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@ShortName", shortName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@IsHidden", isHidden);
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        public static long AddProvider(int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
        {
            using (var connection = GetConnection())
            {
                // Opened before the switch because the id query and the insert both run on this
                // connection.
                connection.Open();
                DbCommand command;
                long providerId;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // Each branch runs its id query, disposes that command, and then swaps in
                        // the INSERT command in the same variable.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_Provider", connection);
                        providerId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection);
                        command.Parameters.AddWithValue("@ProviderId", providerId);
                        break;
                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_Provider')", connection);
                        providerId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection);
                        command.Parameters.AddWithValue("@ProviderId", providerId);
                        break;
                    case DataProvider.VistaDB:
                        // COALESCE makes an empty table yield 1; with existing ids 3 and 7 the
                        // query returns 8.
                        command = GetCommand("SELECT COALESCE(MAX(ProviderID), 0) + 1 FROM Provider", connection);
                        providerId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection);
                        command.Parameters.AddWithValue("@ProviderId", providerId);
                        break;
                    default:
                        // Reached for any DataProvider value other than the three listed; the
                        // using still disposes the open connection.
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are the same for every branch, so they are added once after the
                // switch; only @ProviderId is added inside each branch.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@ShortName", shortName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@IsHidden", isHidden);

                command.ExecuteNonQuery();

                // The command is not in a using block, so it is disposed here by hand after the
                // insert succeeds.
                command.Dispose();
                connection.Close();
                return providerId;
            }
        }

        /// <summary>
        /// Overwrites every column, so callers must pass current values for fields they don't mean
        /// to change. The affected-row count is ignored, so an unknown id updates nothing and
        /// raises no error.
        /// </summary>
        public static void UpdateProvider(long providerId, int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE Provider SET OrganizationID = @OrganizationId, FirstName = @FirstName, MiddleName = @MiddleName, LastName = @LastName, Title = @Title, ShortName = @ShortName, IsHidden = @IsHidden WHERE ProviderID = @ProviderId", connection))
            {
                command.Parameters.AddWithValue("@ProviderId", providerId);
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@ShortName", shortName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@IsHidden", isHidden);
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Returns ids only, with no particular order; an organization with no matching rows gives
        /// an empty array.
        /// </summary>
        public static IEnumerable<long> GetNonHiddenProvidersForOrganization(int organizationId)
        {
            using (var connection = GetConnection())
            using (var dataAdapter = GetDataAdapter("SELECT ProviderID FROM Provider WHERE OrganizationID = @OrganizationId AND IsHidden = 'false'", connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                using (var dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    var providers = new long[dataSet.Tables[0].Rows.Count];
                    for (var i = 0; i < providers.Length; i++)
                    {
                        // Unboxing cast, so ProviderID must come back as Int64.
                        providers[i] = (long)dataSet.Tables[0].Rows[i]["ProviderID"];
                    }
                    return providers;
                }
            }
        }

        /// <summary>
        /// Reads Rows[0] with no check, so an unknown provider id throws.
        /// </summary>
        public static int GetOrganizationIdForProvider(long providerId)
        {
            using (var connection = GetConnection())
            using (var dataAdapter = GetDataAdapter("SELECT OrganizationID FROM Provider WHERE ProviderId = @ProviderId", connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId);
                using (var dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    return (int)dataSet.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        /// <summary>
        /// Returns the lowest ProviderID. On an empty table ExecuteScalar returns null, and the ??
        /// maps that to -1.
        /// </summary>
        public static long GetFirstProvider()
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("SELECT ProviderID FROM Provider ORDER BY ProviderID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", connection))
            {
                connection.Open();
                var firstProvider = (long?)command.ExecuteScalar() ?? -1;
                connection.Close();
                return firstProvider;
            }
        }
    }

    /// <summary>
    /// Base for the row wrappers: a subclass names its table and key column, and the base loads
    /// that row by Id and offers typed reads and single-column writes.
    /// </summary>
    public abstract class TableRowBase
    {
        /// <summary>
        /// The row cached at construction; SetColumnData writes into it after a successful UPDATE,
        /// but changes made by any other path are not seen until a new instance is built.
        /// </summary>
        protected DataRow DataRow;

        protected abstract string TableName { get; }
        protected abstract string PrimaryKeyName { get; }

        /// <summary>
        /// Set once in the constructor and used as the key value in every query this class builds.
        /// </summary>
        protected long Id { get; }
        
        /// <summary>
        /// Calls GetAllRowData, which calls the abstract TableName and PrimaryKeyName before the
        /// subclass constructor body runs.
        /// </summary>
        protected TableRowBase(long id)
        {
            Id = id;
            GetAllRowData();
        }

        /// <summary>
        /// Thin pass-throughs to DataStore so subclasses and their static methods can call
        /// GetConnection, GetCommand and GetDataAdapter without a qualifier.
        /// </summary>
        protected static DataStore.LockedConnection GetConnection()
        {
            return DataStore.GetConnection();
        }
        
        protected static DbCommand GetCommand(string cmdText, DataStore.LockedConnection connection)
        {
            return DataStore.GetCommand(cmdText, connection);
        }

        protected static DbDataAdapter GetDataAdapter(string selectCommandText, DataStore.LockedConnection selectConnection)
        {
            return DataStore.GetDataAdapter(selectCommandText, selectConnection);
        }

        protected T GetColumnData<T>(string columnName, T valueIfDbNull)
        {
            return DataStore.GetColumnData(DataRow, columnName, valueIfDbNull);
        }

        /// <summary>
        /// Passes default(T) as the DBNull fallback, for example null for string and 0 for long.
        /// </summary>
        protected T GetColumnData<T>(string columnName)
        {
            return GetColumnData(columnName, default(T));
        }

        /// <summary>
        /// Writes one column to the database, then mirrors the stored value into the cached
        /// DataRow. A null argument is stored as DBNull.Value.
        /// </summary>
        protected void SetColumnData(string columnName, object data)
        {
            if (data == null)
            {
                data = DBNull.Value;
            }

            // Clamps DateTime values into the SqlDateTime range; for example DateTime.MinValue is
            // stored as SqlDateTime.MinValue. The clamped value is also what goes into the cache.
            if (data is DateTime)
            {
                var dateTime = (DateTime)data;
                if (dateTime < System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                {
                    dateTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                }

                if (dateTime > System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                {
                    dateTime = System.Data.SqlTypes.SqlDateTime.MaxValue.Value;
                }

                data = dateTime;
            }

            using (var connection = GetConnection())
            using (var command = GetCommand(string.Format("UPDATE {0} SET {1} = @Data WHERE {2} = @id", TableName, columnName, PrimaryKeyName), connection))
            {
                command.Parameters.AddWithValue("@Data", data);
                command.Parameters.AddWithValue("@id", Id);
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }

            // Runs only after ExecuteNonQuery returns, so a failed UPDATE leaves the cached row
            // unchanged.
            DataRow[columnName] = data;
        }

        /// <summary>
        /// Selects every column of the row whose key equals Id; Rows[0] throws if there is no such
        /// row.
        /// </summary>
        private void GetAllRowData()
        {
            using (var connection = GetConnection())
            using (var dataAdapter = GetDataAdapter(string.Format("SELECT * FROM {0} WHERE {1} = @id", TableName, PrimaryKeyName), connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@id", Id);
                using (var dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    DataRow = dataSet.Tables[0].Rows[0];
                }
            }
        }
    }

    /// <summary>
    /// Read-only view of one VolumeWorkup row, following the same load-once pattern as Provider.
    /// </summary>
    public class VolumeWorkup : TableRowBase
    {
        public VolumeWorkup(long id) : base(id)
        {
        }

        public long VolumeWorkupId
        {
            get { return Id; }
        }

        public int OrganizationId
        {
            get { return (int)DataRow["OrganizationID"]; }
        }

        public long LocationId
        {
            get { return (long)DataRow["LocationID"]; }
        }

        public long ExamImageId
        {
            get { return (long)DataRow["ExamImageID"]; }
        }

        public string Name
        {
            // Direct cast, so a NULL Name throws, while Workup below comes back as null through
            // GetColumnData.
            get { return (string)DataRow["Name"]; }
        }

        public string Workup
        {
            get { return GetColumnData<string>("Workup"); }
        }

        protected override string TableName => "VolumeWorkup";

        protected override string PrimaryKeyName => "VolumeWorkupID";

        /// <summary>
        /// Inserts a row and returns its new id. For MSSQL and Postgresql the id comes from a
        /// sequence before the insert. For VistaDB the id is left to the database and read back
        /// from the same batch.
        /// </summary>
        public static long AddVolumeWorkup(int organizationId, long locationId, long examImageId, string name, string workup)
        {
            using (var connection = GetConnection())
            {
                connection.Open();
                DbCommand command;
                // Starts at -1 because the VistaDB branch does not assign it inside the switch; it
                // is set later from ExecuteScalar.
                var volumeWorkupId = -1L;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        command = GetCommand("SELECT NEXT VALUE FOR seq_VolumeWorkup", connection);
                        volumeWorkupId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO VolumeWorkup (VolumeWorkupID, OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@VolumeWorkupId, @OrganizationId, @LocationId, @ExamImageId, @Name, @Workup)", connection);
                        command.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                        break;
                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_VolumeWorkup')", connection);
                        volumeWorkupId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO VolumeWorkup (VolumeWorkupID, OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@VolumeWorkupId, @OrganizationId, @LocationId, @ExamImageId, @Name, @Workup)", connection);
                        command.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                        break;
                    case DataProvider.VistaDB:
                        // The batch inserts without an id and ends with SELECT @@IDENTITY, so
                        // ExecuteScalar on it returns the id just generated.
                        command = GetCommand("INSERT INTO VolumeWorkup (OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@OrganizationId, @LocationId, @ExamImageId, @Name, @Workup); SELECT @@IDENTITY;", connection);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                // Unlike workup, name is passed without a DBNull fallback.
                command.Parameters.AddWithValue("@Name", name);
                command.Parameters.AddWithValue("@Workup", workup ?? (object)DBNull.Value);

                // Only the VistaDB batch has a result to read; the sequence branches already hold
                // the id and just run the INSERT.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    volumeWorkupId = Convert.ToInt64(command.ExecuteScalar());
                }

                command.Dispose();
                connection.Close();
                return volumeWorkupId;
            }
        }

        /// <summary>
        /// Returns the ids of every workup for one exam image, or an empty array if there are none;
        /// VolumeWorkupID must come back as Int64 for the cast.
        /// </summary>
        public static long[] GetVolumeWorkupsByExamImageId(long examImageId)
        {
            using (var connection = GetConnection())
            using (var dataAdapter = GetDataAdapter("SELECT VolumeWorkupID from VolumeWorkup WHERE ExamImageID = @ExamImageId", connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
                using (var dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    var volumeWorkups = new long[dataSet.Tables[0].Rows.Count];
                    for (var i = 0; i < volumeWorkups.Length; i++)
                    {
                        volumeWorkups[i] = (long)dataSet.Tables[0].Rows[i]["VolumeWorkupID"];
                    }
                    return volumeWorkups;
                }
            }
        }

        /// <summary>
        /// Reads Rows[0] without a check, so an unknown id throws.
        /// </summary>
        public static int GetOrganizationIdForVolumeWorkups(long volumeWorkupId)
        {
            using (var connection = GetConnection())
            using (var dataAdapter = GetDataAdapter("SELECT OrganizationID FROM VolumeWorkup WHERE VolumeWorkupID = @VolumeWorkupID", connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@VolumeWorkupID", volumeWorkupId);
                using (var dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    return (int)dataSet.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        /// <summary>
        /// Replaces Name and Workup only; a null workup is stored as SQL NULL, and an unknown id
        /// changes no rows without an error.
        /// </summary>
        public static void SetVolumeWorkup(long volumeWorkupId, string name, string workup)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE VolumeWorkup SET Name = @Name, Workup = @Workup WHERE VolumeWorkupID = @VolumeWorkupId", connection))
            {
                command.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                command.Parameters.AddWithValue("@Name", name);
                command.Parameters.AddWithValue("@Workup", workup ?? (object)DBNull.Value);
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Deletes by id; no error is raised if nothing matches, and loaded VolumeWorkup instances
        /// keep their cached row.
        /// </summary>
        public static void DeleteVolumeWorkup(long volumeWorkupId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("DELETE FROM VolumeWorkup WHERE VolumeWorkupID = @VolumeWorkupId", connection))
            {
                command.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Stored as short codes numbered from 1, so 0, the default value of the enum, is not a named
    /// member.
    /// </summary>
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
        DexisSensors = 77
    }

    /// <summary>
    /// The upper-case names from EXAM_ADDED down are aliases that share the numeric values of the
    /// earlier members. Parsing either spelling gives the same value, and ToString on such a value
    /// may return either name.
    /// </summary>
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
        ExamImagePrinted = 25,
        EXAM_ACCESSED = 26,
        EXAM_IMAGE_HIDDEN_MODIFIED = 27,
        EXAM_DATE_MODIFIED = 28,
        EXAM_ADDED = ExamAdded,
        EXAM_DELETED_MODIFIED = ExamDeleted,
        EXAM_IMAGE_ADDED = ExamImageAdded,
        EXAM_IMAGE_MODIFIED = ExamImageModified,
        EXAM_IMAGE_DELETED_MODIFIED = ExamImageDeleted,
        EXAM_REASSIGNED = ExamReassigned,
        EXAM_IMAGE_REASSIGNED = ExamImageReassigned,
        PATIENT_ADDED = PatientAdded,
        PATIENT_MODIFIED = PatientModified,
        EXAM_IMAGE_GRADE_ADDED = ExamImageGradeAdded,
        EXAM_IMAGE_GRADE_MODIFIED = ExamImageGradeModified,
        EXAM_IMAGE_GRADE_DELETED = ExamImageGradeDeleted,
        EXAM_IMAGE_JUSTIFICATION_ADDED = ExamImageJustificationAdded,
        EXAM_IMAGE_JUSTIFICATION_MODIFIED = ExamImageJustificationModified,
        EXAM_IMAGE_JUSTIFICATION_DELETED = ExamImageJustificationDeleted
    }

    /// <summary>
    /// No explicit values, so MSSQL is 0 and is the default; AddProvider and AddVolumeWorkup switch
    /// on this to choose how new ids are generated.
    /// </summary>
    public enum DataProvider
    {
        MSSQL,
        Postgresql,
        VistaDB
    }

    /// <summary>
    /// Short codes from 1, so 0 matches no member.
    /// </summary>
    public enum ExamCategory : short
    {
        Mixed = 1,
        IntraoralXray = 2,
        IntraoralColor = 3,
        ExtraoralXray = 4,
        ExtraoralColor = 5,
        ThreeDeeModel = 6,
        ThreeDeeVolume = 7
    }

    public enum Filter : short
    {
        None = 1,
        EntireImage = 2,
        ForPerio = 3,
        ForEndo = 4,
        Custom = 5
    }

    /// <summary>
    /// Short codes from 1; Png and PNG differ only in case and carry different values, 1 and 7.
    /// </summary>
    public enum Format : short
    {
        Png = 1,
        Jpeg = 2,
        Ply = 3,
        Stl = 4,
        Dcm = 5,
        Zip = 6,
        // Stored gzip-compressed and served with Content-Encoding: gzip.
        PNG = 7,
        Raw = 8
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

    /// <summary>
    /// CustomTemplate and CUSTOM_FULL are aliases of Custom, so all three names stand for 19.
    /// </summary>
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
        CustomTemplate = Custom,
        CUSTOM_FULL = Custom
    }
}
