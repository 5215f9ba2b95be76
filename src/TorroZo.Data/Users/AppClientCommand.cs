/*
 * Static data-access helpers for application client records in the AppClients table, each call
 * opening its own DbCentre connection. Lookups by numeric id first try PlatformIndex unless told
 * to skip it, then fall back to the database. Lookups by client id string go straight to the
 * database. Each write runs inside a transaction that is committed only when the affected row
 * count is what the method expects. Otherwise the transaction is disposed without a commit. The
 * secret and consent type columns are left out of the fetch by client id and the general update,
 * and are changed only through their own methods.
 */
using TorroZo.Common.Users;
using System.Threading.Tasks;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Users;


public class AppClientCommand
{
	#region Get Records 
	/// <summary>
	/// Get Application by Id
	/// </summary>
	/// <param name="appClientId">Id of application</param>
	/// <param name="skipCache"></param>
	/// <returns></returns>
	public static async ValueTask<AppClient> GetAppClientAsync(long appClientId, bool skipCache = false)
	{
		if (appClientId > 0)
		{
			AppClient? cachedApplication = null;
			if (skipCache == false)
			{
				cachedApplication =
					await PlatformIndex.GetFromIndexAsync<AppClient>(appClientId);
				// A cached entry is used only if its Id matches the requested one; a miss or
				// mismatch falls through to the database.
				if (cachedApplication != null && cachedApplication.Id == appClientId)
				{
					return cachedApplication;
				}
			}
			// No Cache hit so get from database
			using (var db = new DbCentre())
			{
				return await db.AppClients
				         .Query("Id = @appClientId")
				         .Params(new { appClientId })
				         .FetchAsync();
			}
		}
		// Ids of zero or below return null without touching the cache or the database.
		return null;
	}

	/// <summary>
	/// Get Application by ClientId
	/// </summary>
	/// <param name="clientId"></param>
	/// <param name="clientSecret"></param>
	/// <returns></returns>
	public static async ValueTask<AppClient?> GetAppClientAsync(string clientId, string? clientSecret = null)
	{
		if (clientId.IsNotNullOrEmpty() == false) return null;
		// Any client id starting with "oes_" returns a new, unsaved AppClient named "Site Api"
		// without a database lookup or a secret check.
		if (clientId.StartsWith("oes_")) return new AppClient() { Name = "Site Api" };
		using (var db = new DbCentre())
		{
			var sql = "clientId = @clientId";
			// The secret condition is added only when a secret is given, so a null or empty secret
			// matches on client id alone. The returned record omits the ClientSecret and Type
			// columns.
			if (clientSecret.IsNotNullOrEmpty()) sql += " and clientSecret = @clientSecret";
			return await db.AppClients
				.Query(sql, excludedColumns: new[] { "ClientSecret", "Type" })
				.Params(new { clientId, clientSecret })
				.FetchAsync();
		}
	}


	/// <summary>
	/// This will return total count of all active applications
	/// By Default it only returns for active records  = 10
	/// </summary>
	/// <returns></returns>
	public static async ValueTask<long> GetTotalAppClientCountAsync()
	{
		using var db = new DbCentre();
		// Only rows with status 10 are counted.
		return await db.AppClients
			.FullQuery("select count(id) from AppClients where status = 10")
			.ExecuteScalarAsync<long>();
	}

	#endregion

	#region Write Records 
	/// <summary>
	/// This will create an Application
	/// </summary>
	/// <returns></returns>
	public static async ValueTask<AppClient?> CreateAsync(AppClient application)
	{
		using var db = new DbCentre();
		using var trans = await db.GetDbTransactionAsync();
		// Only records with Id 0 and a client id are inserted. A null application fails this test
		// because null?.Id is null, not 0.
		if (application?.Id == 0 && application.ClientId.IsNotNullOrEmpty())
		{
			var result = await db.AppClients
				.Insert(application, grabKey: true)
				.ExecuteInsertAsync();
			if (result > 0)
			{
				trans.Commit();
				// The record is read back by client id after the commit, so the result has no
				// secret or type loaded.
				return await GetAppClientAsync(application.ClientId);
			}
		}
		return null;
	}

	/// <summary>
	/// This will update the existing application
	/// </summary>
	/// <returns></returns>
	public static async ValueTask<AppClient?> UpdateClientAsync(AppClient application)
	{
		if (application?.Id > 0)
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			// ClientSecret and Type are excluded, so this update leaves them unchanged; they are
			// set by SetClientSecretAsync and SetConsentTypeAsync.
			if (await db.AppClients
				    .Update(application, "Id = @Id", excludedColumns: new[] { "ClientSecret", "Type" })
				    .ExecuteAsync() > 0)
			{
				trans.Commit();
				// The re-read reuses the same connection and selects the full row.
				return await db.AppClients
					.Query("Id = @Id")
					.Params(new { application.Id })
					.FetchAsync();
			}
		}
		return null;
	}

	public static async Task SetConsentTypeAsync(long applicationId, AppClientConsentType consentType)
	{
		if (applicationId > 0)
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			// When no row matches, nothing is committed and the caller gets no signal.
			if (await db.AppClients.FullQuery("Update AppClients set [type]=@consentType where id = @applicationId")
				    .Params(new { applicationId, consentType })
				    .ExecuteAsync() > 0)
				trans.Commit();
		}
	}


	/// <summary>
	/// This will kill the registered application
	/// </summary>
	/// <returns></returns>
	public static async ValueTask DeleteAsync(AppClient application)
	{
		if (application?.Id > 0)
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			// The delete is committed only if exactly one row was removed.
			if (await db.AppClients
				    .FullQuery("delete from AppClients where id = @Id")
				    .Params(new { application.Id })
				    .ExecuteAsync() == 1)
			{
				trans.Commit();
			}
		}
	}

	#endregion

	#region API Client Secret Management

	/// <summary>
	/// This will be used to fetch the clientSecret of the api client
	/// </summary>
	/// <param name="applicationId"></param>
	/// <returns></returns>
	public static async Task<string?> GetAppClientSecretAsync(long applicationId)
	{
		if (applicationId > 0)
		{
			using var db = new DbCentre();
			return (await db.AppClients
				.Query("Id = @applicationId")
				.Params(new { applicationId })
				.FetchAsync())?.ClientSecret;
		}
		return null;
	}

	public static async Task<bool> SetClientSecretAsync(string applicationClientId, string secret)
	{
		if (applicationClientId.IsNotNullOrEmpty() && secret.IsNotNullOrEmpty())
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			// Returns true only when exactly one row with this clientID was updated; zero or
			// several matches leave it uncommitted and return false.
			if (await db.AppClients.FullQuery("Update AppClients set clientSecret=@secret where clientID = @applicationClientId")
				    .Params(new { applicationClientId, secret })
				    .ExecuteAsync() == 1)
			{
				trans.Commit();
				 return true;
			}
		}
		return false;
	}

	public static async Task<bool> SetClientSecretAsync(long appClientId, string secret)
	{
		if (appClientId > 0 && secret.IsNotNullOrEmpty())
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			// Same as the overload above, but it matches on the numeric id.
			if (await db.AppClients.FullQuery("Update AppClients set clientSecret=@secret where id = @appClientId")
				    .Params(new { appClientId, secret })
				    .ExecuteAsync() == 1)
			{
				trans.Commit();
				return true;
			}
		}
		return false;
	}

	#endregion
}
