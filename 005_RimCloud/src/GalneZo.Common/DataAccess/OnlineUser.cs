using System;
using System.Data;
using System.Data.Common;


namespace GalneZo.Common.DataAccess
{
	/// <summary>
	/// Represents a user with online registration permissions.
	/// </summary>
	public class OnlineUser : TableRowBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OnlineUser"/> class with the specified unique identifier.
		/// </summary>
		/// <param name="id">The unique identifier for the online user.</param>
		public OnlineUser(long id) : base(id)
		{ }


		/// <summary>
		/// Gets the unique identifier for the online user.
		/// </summary>
		public long OnlineUserId => Id;

		/// <summary>
		/// Gets the unique identifier for the organization associated with the online user.
		/// </summary>
		public int OrganizationId => (int)DataRow["OrganizationID"];

		/// <summary>
		/// Gets the email address for the online user.
		/// </summary>
		public string Email => (string)DataRow["Email"];

		/// <summary>
		/// Gets the first name for the online user.
		/// </summary>
		public string FirstName => GetColumnData<string>("FirstName", string.Empty);

		/// <summary>
		/// Gets the last name for the online user.
		/// </summary>
		public string LastName => GetColumnData<string>("LastName", string.Empty);

		/// <summary>
		/// Gets the name to use to login to the online service for the online user.
		/// </summary>
		public string Username => (string)DataRow["Username"];


		/// <summary>
		/// Gets the name of the table where online user data is stored.
		/// </summary>
		protected override string TableName => "OnlineUser";

		/// <summary>
		/// Gets the name of the primary key column for the online user.
		/// </summary>
		protected override string PrimaryKeyName => "OnlineUserID";


		/// <summary>
		/// Determines if an online user exists with the specified unique identifier.
		/// </summary>
		/// <param name="onlineUserId">The online user unique identifier.</param>
		/// <returns><c>True</c> if an online user exists for the unique identifier; otherwise, <c>false</c>.</returns>
		public static bool DoesOnlineUserExist(long onlineUserId)
		{
			// COUNT always yields one row, so the scalar is present even when the id is absent.
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbCommand cmd = GetCommand("SELECT COUNT(1) FROM OnlineUser WHERE OnlineUserID = @OnlineUserId", conn))
				{
					cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

					conn.Open();

					// Convert copes with the provider-specific count type (int or bigint).
					int count = Convert.ToInt32(cmd.ExecuteScalar());

					conn.Close();

					return (count != 0);
				}
			}
		}

		/// <summary>
		/// Determines if an online user exists with the specified username.
		/// </summary>
		/// <param name="username">The username for the online user.</param>
		/// <param name="onlineUserId">When the method returns, contains the internal unique identifier for the online user if it exists; otherwise, -1.</param>
		/// <returns><c>True</c> if an online user exists for the username; otherwise, <c>false</c>.</returns>
		public static bool DoesOnlineUserExist(string username, out long onlineUserId)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				// Only the first row's id is returned if more than one user shares a username;
				// this method does not enforce uniqueness.
				using (DbCommand cmd = GetCommand("SELECT OnlineUserID FROM OnlineUser WHERE Username = @Username", conn))
				{
					cmd.Parameters.AddWithValue("@Username", username);

					conn.Open();

					object tempOnlineUserId = cmd.ExecuteScalar();

					conn.Close();

					// ExecuteScalar returns null only when no row matched.
					if (tempOnlineUserId != null)
					{
						// Convert accepts whichever integer type the provider returns for the id
						// column.
						onlineUserId = Convert.ToInt64(tempOnlineUserId);
						return true;
					}

					// The out parameter must be assigned on every path; -1 marks "not found" for
					// callers.
					onlineUserId = -1;
					return false;
				}
			}
		}

		/// <summary>
		/// Adds an online user.
		/// </summary>
		/// <param name="onlineUserId">The new unique identifier for the online user.</param>
		/// <param name="organizationId">The unique identifier for the organization associated with the online user.</param>
		/// <param name="email">The email address for the online user.</param>
		/// <param name="firstName">The first name for the online user.</param>
		/// <param name="lastName">The last name for the online user.</param>
		/// <param name="username">The name to use to login to the online service for the online user.</param>
		public static void AddOnlineUser(long onlineUserId, int organizationId, string email, string firstName, string lastName, string username)
		{
			// The id is supplied by the caller; no sequence or MAX lookup is involved, unlike the
			// other overload.
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbCommand cmd = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", conn))
				{
					cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
					cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
					// Email and username are passed as given, without NULL conversion.
					cmd.Parameters.AddWithValue("@Email", email);
					// A null first or last name is stored as NULL. The FirstName and LastName
					// properties read it back as string.Empty.
					cmd.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Username", username);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}

		/// <summary>
		/// Adds an online user.
		/// </summary>
		/// <param name="organizationId">The unique identifier for the organization associated with the online user.</param>
		/// <param name="email">The email address for the online user.</param>
		/// <param name="firstName">The first name for the online user.</param>
		/// <param name="lastName">The last name for the online user.</param>
		/// <param name="username">The name to use to login to the online service for the online user.</param>
		/// <returns>The new unique identifier for the online user.</returns>
		public static long AddOnlineUser(int organizationId, string email, string firstName, string lastName, string username)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				conn.Open();

				DbCommand cmd;
				long onlineUserId;

				// The id is drawn before the insert so it can be returned. Sequences are used on
				// MSSQL and PostgreSQL; VistaDB takes highest + 1.
				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
						cmd = GetCommand("SELECT NEXT VALUE FOR seq_OnlineUser", conn);
						onlineUserId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", conn);
						cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
						break;
					case DataProvider.Postgresql:
						cmd = GetCommand("SELECT nextval('seq_OnlineUser')", conn);
						onlineUserId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", conn);
						cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
						break;
					case DataProvider.VistaDB:
						// An empty table gives 0 + 1 = 1; existing ids 3 and 9 give 10.
						cmd = GetCommand("SELECT COALESCE(MAX(OnlineUserID), 0) + 1 FROM OnlineUser", conn);
						onlineUserId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", conn);
						cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				// These are shared by all three insert statements, so the parameter names must
				// match in each of them.
				cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
				cmd.Parameters.AddWithValue("@Email", email);
				cmd.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
				cmd.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
				cmd.Parameters.AddWithValue("@Username", username);

				cmd.ExecuteNonQuery();

				cmd.Dispose();

				conn.Close();

				return onlineUserId;
			}
		}

		/// <summary>
		/// Updates an online user.
		/// </summary>
		/// <param name="onlineUserId">The online user unique identifier.</param>
		/// <param name="organizationId">The unique identifier for the organization associated with the online user.</param>
		/// <param name="email">The email address for the online user.</param>
		/// <param name="firstName">The first name for the online user.</param>
		/// <param name="lastName">The last name for the online user.</param>
		/// <param name="username">The name to use to login to the online service for the online user.</param>
		public static void UpdateOnlineUser(long onlineUserId, int organizationId, string email, string firstName, string lastName, string username)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				// Every column is overwritten. Passing null for a name clears it to NULL rather
				// than keeping the stored value.
				using (DbCommand cmd = GetCommand("UPDATE OnlineUser SET OrganizationID = @OrganizationId, Email = @Email, FirstName = @FirstName, LastName = @LastName, Username = @Username WHERE OnlineUserID = @OnlineUserId", conn))
				{
					cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
					cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
					cmd.Parameters.AddWithValue("@Email", email);
					cmd.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Username", username);

					conn.Open();

					// The affected-row count is ignored, so an unknown OnlineUserID changes
					// nothing and raises no error.
					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}

		/// <summary>
		/// Gets the first online user that was created.
		/// </summary>
		/// <returns>The unique identifier for the first online user that was created, or -1 when there is none.</returns>
		public static long GetFirstOnlineUser()
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				// "First" means the lowest OnlineUserID.
				using (DbCommand cmd = GetCommand("SELECT OnlineUserID FROM OnlineUser ORDER BY OnlineUserID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", conn))
				{
					conn.Open();

					// No rows gives null from ExecuteScalar and so -1. A non-null value must be
					// Int64 for the cast.
					long firstOnlineUser = (long?)cmd.ExecuteScalar() ?? -1;

					conn.Close();

					return firstOnlineUser;
				}
			}
		}
	}
}
