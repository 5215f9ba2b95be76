/*
 * Checks message creation, marking a message as sent, and the filtered, paged message listing.
 * Every test uses a random job id, and the listing is always scoped to that job. GetMessagesAsync
 * takes the item and collection types as generic arguments, so the same query can return messages
 * or webhook payloads.
 */
using TorroZo.Common.Messaging;
using TorroZo.Data.Messaging;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class MessageCommandTests
{
    /// <summary>
    /// The type is taken as an int and cast to the message type enum; the default is type 1,
    /// active, with no creating user.
    /// </summary>
    private static Task<TorroZoMessage> Create(long job, string to, long? user = null, int type = 1,
        EntityStatus status = EntityStatus.Active) =>
        MessageCommand.CreateNewMessageAsync(new TorroZoMessage
        {
            AssociatedJobId = job, RecipientAddressesInString = to, CreatedByUserId = user,
            MessageType = (TorroZoMessageType)type, Status = status
        });

    /// <summary>
    /// Passes page and size, type, user, status and the job filter. User 0 stands for no user
    /// filter in these tests.
    /// </summary>
    private static Task<TorroZoMessageCollection> List(int page, int size, long job, long user = 0, int? type = null,
        EntityStatus? status = null) =>
        MessageCommand.GetMessagesAsync<TorroZoMessage, TorroZoMessageCollection>(page, size,
            (TorroZoMessageType?)type, user, entityStatus: status, associatedJobId: job);

    [Fact]
    public async Task Messages_are_created_listed_by_job_and_marked_sent()
    {
        var job = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await Create(job, "a@x.io");
        var second = await Create(job, "b@x.io");
        var listed = await List(0, 10, job);
        // The two messages are expected in creation order without sorting.
        Assert.Equal([first.Id, second.Id], listed.Select(m => m.Id));
        Assert.Equal("b@x.io", listed[1].RecipientAddressesInString);
        // The same job's messages, read as webhook payloads, keep the same ids and order, and
        // TotalRecordsCount reports 2.
        var hooks = await MessageCommand.GetMessagesAsync<WebhookPayload, WebhookPayloadCollection>(0, 10, associatedJobId: job);
        Assert.Equal([first.Id, second.Id], hooks.Select(m => m.Id));
        Assert.Equal(2, hooks.TotalRecordsCount);

        // Marking as sent records the response text and a sent time on that message only; first
        // stays unsent.
        Assert.True(await MessageCommand.MarkMessageAsSentAsync(second.Id, "250 OK"));
        var sent = await MessageCommand.GetMessageAsync(second.Id);
        Assert.Equal((true, "250 OK", true), (sent.IsSent, sent.ResponseContent, sent.SentOnUtc != null));
        Assert.False((await MessageCommand.GetMessageAsync(first.Id)).IsSent);
    }

    [Fact]
    public async Task A_message_without_template_job_or_recipient_is_refused()
    {
        // A message with no job id, and one with no recipients, are both refused with null.
        Assert.Null(await MessageCommand.CreateNewMessageAsync(new TorroZoMessage { RecipientAddressesInString = "a@x.io" }));
        Assert.Null(await MessageCommand.CreateNewMessageAsync(new TorroZoMessage { AssociatedJobId = 1 }));
    }

    [Fact]
    public async Task A_user_sees_own_and_unsigned_active_messages_paged_and_type_or_status_filters()
    {
        var job = Random.Shared.NextInt64(1, long.MaxValue);
        await Create(job, "a@x.io", user: 7);
        var unsigned = await Create(job, "b@x.io");
        await Create(job, "c@x.io", user: 8);
        var sms = await Create(job, "+100", user: 8, type: 2);
        var off = await Create(job, "d@x.io", user: 7, status: EntityStatus.Inactive);

        // Page index 1 with size 1 is the second match. User 7 matches its own active message and
        // the unsigned one, so unsigned comes second and the total is 2. User 8's messages and the
        // inactive one are left out.
        var page = await List(1, 1, job, user: 7);
        Assert.Equal([unsigned.Id], page.Select(m => m.Id));
        Assert.Equal(2, page.TotalRecordsCount);
        // Without a user filter, type 2 selects only the SMS-like message.
        Assert.Equal([sms.Id], (await List(0, 10, job, type: 2)).Select(m => m.Id));
        // Asking for Inactive returns the one inactive message.
        Assert.Equal([off.Id], (await List(0, 10, job, status: EntityStatus.Inactive)).Select(m => m.Id));
    }
}
