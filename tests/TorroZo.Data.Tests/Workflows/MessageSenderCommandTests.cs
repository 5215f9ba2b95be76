/*
 * Checks message sender creation, update, deletion and the account listing's site, sender type and
 * message type filters. Each test uses a random account, so listings see only its senders. The
 * site test asserts order: the site's own sender comes before the general one.
 */
using TorroZo.Common.Messaging;
using TorroZo.Data.Messaging;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class MessageSenderCommandTests
{
    /// <summary>
    /// Defaults to an active general sender (no site) with sender type 1 and message type 1, both
    /// cast from ints.
    /// </summary>
    private static Task<TorroZoMessageSender> Create(long account, long? site = null, int senderType = 1,
        int messageType = 1) =>
        MessageSenderCommand.CreateNewMessageSenderAsync(new TorroZoMessageSender
        {
            AccountId = account, Status = EntityStatus.Active, SiteId = site,
            SenderType = (TorroZoMessageSenderType)senderType, MessageType = (TorroZoMessageType)messageType
        });

    [Fact]
    public async Task Senders_are_created_listed_updated_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await Create(account);
        var second = await Create(account, senderType: 2);
        // Ordered by id, since this test does not assert listing order.
        Assert.Equal([first.Id, second.Id], (await MessageSenderCommand.GetMessageSendersAsync(account)).Select(s => s.Id).Order());

        second.MessageType = (TorroZoMessageType)2;
        Assert.Equal((TorroZoMessageType)2, (await MessageSenderCommand.UpdateMessageSenderAsync(second)).MessageType);
        // After deletion first is gone, and the remaining sender keeps the message type saved by
        // the update.
        Assert.True(await MessageSenderCommand.DeleteMessageSenderAsync(first.Id));

        var left = Assert.Single(await MessageSenderCommand.GetMessageSendersAsync(account));
        Assert.Equal((second.Id, (TorroZoMessageSenderType)2, (TorroZoMessageType)2), (left.Id, left.SenderType, left.MessageType));
    }

    [Fact]
    public async Task A_sender_without_account_is_refused()
    {
        // An empty sender, with no account id, is refused with null.
        Assert.Null(await MessageSenderCommand.CreateNewMessageSenderAsync(new TorroZoMessageSender()));
    }

    [Fact]
    public async Task A_site_finds_its_own_sender_first_then_the_general_one_and_types_filter()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var general = await Create(account);
        var mine = await Create(account, site: 5);
        await Create(account, site: 6);
        var sms = await Create(account, senderType: 3, messageType: 2);

        // Site 5 with sender type 1: its own sender first, then the general one. Site 6's sender
        // and the type-3 sender are excluded.
        var forSite = await MessageSenderCommand.GetMessageSendersAsync(account, siteId: 5,
            senderType: (TorroZoMessageSenderType)1);
        Assert.Equal([mine.Id, general.Id], forSite.Select(s => s.Id));
        // Filtering by message type 2 leaves only the sender created with that type.
        var byMessageType = await MessageSenderCommand.GetMessageSendersAsync(account, messageType: (TorroZoMessageType)2);
        Assert.Equal([sms.Id], byMessageType.Select(s => s.Id));
    }
}
