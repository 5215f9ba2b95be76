/*
 * Tests SystemSettingCommand.UpdateSettingAsync. With true as its second argument it adds the
 * setting; without it, it only changes the value of a setting that already exists. Setting names
 * carry a fresh prefix, so runs do not collide.
 */
using TorroZo.Common.Systems;
using TorroZo.Data.Systems;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class SystemSettingCommandTests
{
    [Fact]
    public async Task Settings_are_added_read_by_name_and_only_their_value_changes()
    {
        var name = Guid.NewGuid().ToString("N");
        SystemSetting New(string key, string value) => new() { Name = name + key, Value = value, Status = EntityStatus.Active };
        var mode = await SystemSettingCommand.UpdateSettingAsync(New("mode", "test"), true);
        await SystemSettingCommand.UpdateSettingAsync(New("size", "10"), true);

        Assert.Equal("10", (await SystemSettingCommand.GetSettingAsync(name + "size")).Value);
        (mode.Value, mode.Name) = ("live", "renamed");
        // The name change is ignored: the setting is still found under its old name, now with the
        // new value.
        await SystemSettingCommand.UpdateSettingAsync(mode);
        Assert.Equal("live", (await SystemSettingCommand.GetSettingAsync(name + "mode")).Value);
        // Without the add flag, an unknown setting is neither created nor returned.
        Assert.Null(await SystemSettingCommand.UpdateSettingAsync(New("new", "x")));
        Assert.Null(await SystemSettingCommand.GetSettingAsync(name + "new"));
    }
}
