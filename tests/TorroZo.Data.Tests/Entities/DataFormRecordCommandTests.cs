/*
 * Runs DataFormRecordCommand with a random form id as the key that isolates each test's records.
 * Records are created, listed newest first, updated and deleted, and a record with no form id is
 * refused with null.
 */
using TorroZo.Common.Forms;
using TorroZo.Data.Forms;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class DataFormRecordCommandTests
{
    [Fact]
    public async Task Records_of_a_form_are_listed_newest_first_and_deactivated()
    {
        var form = Random.Shared.NextInt64(1, long.MaxValue);
        // The first record is backdated by a day, so it sorts after the second in the newest-first
        // list.
        var first = await DataFormRecordCommand.CreateNewFormRecordAsync(new DataFormRecord
            { FormId = form, Status = EntityStatus.Active, CreatedOnUtc = DateTime.UtcNow.AddDays(-1) });
        var second = await DataFormRecordCommand.CreateNewFormRecordAsync(new DataFormRecord { FormId = form });

        Assert.Equal([second.Id, first.Id], (await DataFormRecordCommand.GetFormRecordsAsync(0, 0, form)).Select(r => r.Id));
        second.Status = EntityStatus.Active;
        Assert.Equal(EntityStatus.Active, (await DataFormRecordCommand.UpdateFormRecordAsync(second)).Status);
        // After deletion only the second record is listed for the form.
        Assert.True(await DataFormRecordCommand.DeleteFormRecordAsync(first.Id));
        Assert.Equal([second.Id], (await DataFormRecordCommand.GetFormRecordsAsync(0, 0, form)).Select(r => r.Id));
    }

    [Fact]
    public async Task A_record_without_form_is_refused()
    {
        Assert.Null(await DataFormRecordCommand.CreateNewFormRecordAsync(new DataFormRecord()));
    }
}
