/*
 * Runs DataFormCommand against the shared database. Each test picks a random account id, so forms
 * left by other tests or runs never appear in its lists. Forms are created through
 * CreateNewFormAsync and then listed, filtered by name keyword, read, updated and deactivated, and
 * the assertions check the order and contents each call returns. The xUnit "db" collection keeps
 * these tests from running in parallel with the other database tests.
 */
using TorroZo.Common.Forms;
using TorroZo.Data.Forms;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class DataFormCommandTests
{
    /// <summary>
    /// Every form gets one component, because a form without components is refused on create (see
    /// the last test).
    /// </summary>
    private static DataForm NewForm(long account, string name) => new()
        { AccountId = account, Name = name, FormIoTemplateConfig = new FormIoTemplateConfig { Components = ["field"] } };

    [Fact]
    public async Task Forms_are_listed_by_account_newest_first_renamed_and_deactivated()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await DataFormCommand.CreateNewFormAsync(NewForm(account, "contact"));
        var second = await DataFormCommand.CreateNewFormAsync(NewForm(account, "order"));

        Assert.Equal([second.Id, first.Id], (await DataFormCommand.GetDataFormsAsync(0, 0, account)).Select(f => f.Id));
        // "RDE" matches "order" but not "contact", which shows the keyword filter is a
        // case-insensitive substring match.
        Assert.Equal([second.Id], (await DataFormCommand.GetDataFormsAsync(0, 0, account, nameKeywords: "RDE")).Select(f => f.Id));
        Assert.Equal(["field"], (await DataFormCommand.GetDataFormAsync(first.Id, true)).FormIoTemplateConfig.Components);
        // The same form is read 150 times in a row, and every read must still return it.
        for (var i = 0; i < 150; i++) Assert.NotNull(await DataFormCommand.GetDataFormAsync(first.Id, true));

        var renamed = NewForm(account, "orders");
        (renamed.Id, renamed.Status) = (second.Id, EntityStatus.Active);
        Assert.Equal("orders", (await DataFormCommand.UpdateDataFormAsync(renamed)).Name);
        // Delete deactivates rather than removes: the form leaves the default list but appears
        // when Deactivated status is requested.
        Assert.True(await DataFormCommand.DeleteDataFormAsync(first.Id));
        Assert.Equal([second.Id], (await DataFormCommand.GetDataFormsAsync(0, 0, account)).Select(f => f.Id));
        Assert.Equal([first.Id],
            (await DataFormCommand.GetDataFormsAsync(0, 0, account, EntityStatus.Deactivated)).Select(f => f.Id));
    }

    [Fact]
    public async Task Updating_a_form_keeps_its_creation_time_and_place_in_the_list()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await DataFormCommand.CreateNewFormAsync(NewForm(account, "contact"));
        var second = await DataFormCommand.CreateNewFormAsync(NewForm(account, "order"));

        var renamed = NewForm(account, "contacts");
        (renamed.Id, renamed.Status) = (first.Id, EntityStatus.Active);
        // The fresh replacement carries no creation time, yet the update returns the original one.
        Assert.Equal(first.CreatedOnUtc, (await DataFormCommand.UpdateDataFormAsync(renamed)).CreatedOnUtc);
        // The list stays second, first because it is ordered by creation time, which the update
        // did not touch.
        Assert.Equal([second.Id, first.Id], (await DataFormCommand.GetDataFormsAsync(0, 0, account)).Select(f => f.Id));
    }

    [Fact]
    public async Task A_form_without_components_is_refused()
    {
        Assert.Null(await DataFormCommand.CreateNewFormAsync(new DataForm { AccountId = 1, Name = "empty" }));
    }
}
