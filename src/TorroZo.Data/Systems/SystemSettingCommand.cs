/*
 * Reads and writes system setting rows through a fresh DbCentre: lookup by name, restricted to
 * Status 10, and an update that changes only Value for a positive Id, or inserts a named setting
 * when asked, then re-reads the row by Id.
 */
using TorroZo.Common.Systems;

namespace TorroZo.Data.Systems;

public class SystemSettingCommand
{
    public static async Task<SystemSetting> GetSettingAsync(string settingName)
    {
        if (!settingName.IsNotNullOrEmpty()) return null;
        using var db = new DbCentre();
        return await db.SystemSettings.Query("name = @settingName and Status = 10")
            .Params(new { settingName }).FetchAsync();
    }

    public static async Task<SystemSetting> UpdateSettingAsync(SystemSetting setting, bool populateIfNotExist = false)
    {
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        {
            // A null setting yields Id 0, so it skips the update branch.
            var transId = setting?.Id ?? 0;
            if (transId > 0)
            {
                var rows = await db.SystemSettings.Update(setting, "Id = @Id", new[] { "Value" })
                    .Params(new { Id = transId, setting?.Value }).ExecuteAsync();
                // A commit happens only if a row changed; otherwise disposal ends the transaction
                // uncommitted.
                if (rows > 0)
                    trans.Commit();
            }
            else if (setting is not null && setting.Name.IsNotNullOrEmpty() && populateIfNotExist)
            {
                transId = await db.SystemSettings.Insert(setting).ExecuteInsertAsync();
                if (transId > 0)
                    trans.Commit();
            }

            // This runs in every case; if neither branch ran, it queries with Id 0 or the
            // non-positive given Id.
            return await db.SystemSettings.Query("Id = @transId")
                .Params(new { transId })
                .FetchAsync();
        }
    }
}
