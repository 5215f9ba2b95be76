using TorroZo.Common.Directory;
using TorroZo.Data.BusinessEvents;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class BusinessEventCommandTests
{
    private static readonly DateTime Now = DateTime.UtcNow;

    private static Task<BusinessEvent> EventAsync(long account, string name, int inDays, int freeBusy = 0,
        long target = 0, long lead = 0) => BusinessEventCommand.CreateBusinessEventAsync(new BusinessEvent
    {
        OwnerAccountId = account, Name = name, EventType = BusinessEventType.Event, StartOnUtc = Now.AddDays(inDays),
        EndOnUtc = Now.AddDays(inDays).AddHours(1), FreeBusyStatus = freeBusy, AssociatedTargetId = target,
        AssociatedLeadId = lead
    });

    [Fact]
    public async Task Tasks_and_events_are_created_for_targets_and_leads_listed_completed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var call = await BusinessEventCommand.CreateBusinessEventAsync(new BusinessEvent
            { OwnerAccountId = account, Name = "Call back", EventType = BusinessEventType.Task, AssociatedLeadId = 4 });
        var meeting = await EventAsync(account, "Meeting", 1, target: 9);
        Assert.Equal((EntityStatus.Active, false), (call.Status, call.IsCompleted));
        Assert.NotNull(call.StartOnUtc);

        Task<BusinessEventCollection> Find(BusinessEventQuery query)
        {
            query.OwnerAccountId = account;
            return BusinessEventCommand.GetBusinessEventsAsync(query);
        }
        Assert.Equal([meeting.Id, call.Id], (await Find(new BusinessEventQuery())).Select(e => e.Id));
        Assert.Equal([call.Id], (await Find(new() { AssociationData = new() { LeadId = 4 } })).Select(e => e.Id));
        Assert.Equal([meeting.Id], (await Find(new() { AssociationData = new() { TargetId = 9 } })).Select(e => e.Id));

        call.IsCompleted = true;
        Assert.True((await BusinessEventCommand.UpdateBusinessEventAsync(call)).IsCompleted);
        Assert.Equal([call.Id], (await Find(new() { IsCompleted = true })).Select(e => e.Id));
        Assert.True(await BusinessEventCommand.DeleteBusinessEventAsync(meeting.Id));
        Assert.Equal([call.Id], (await Find(new BusinessEventQuery())).Select(e => e.Id));
    }

    [Fact]
    public async Task Events_are_found_by_the_time_window_they_overlap_and_by_free_busy_status()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var meeting = await EventAsync(account, "Meeting", 1, freeBusy: 2);
        var lunch = await EventAsync(account, "Lunch", 1, freeBusy: 1);
        await EventAsync(account, "Fair", 5, freeBusy: 2);

        var week = await BusinessEventCommand.GetBusinessEventsAsync(new BusinessEventQuery
        {
            OwnerAccountId = account, EventType = BusinessEventType.Event, StartOnUtcFrom = Now,
            StartOnUtcTo = Now.AddDays(2)
        });
        Assert.Equal([lunch.Id, meeting.Id], week.Select(e => e.Id));
        var busy = await BusinessEventCommand.GetBusinessEventsAsync(new BusinessEventQuery
            { OwnerAccountId = account, EventType = BusinessEventType.Event, FreeBusyStatus = 2, StartOnUtcFrom = Now,
              StartOnUtcTo = Now.AddDays(2) });
        Assert.Equal([meeting.Id], busy.Select(e => e.Id));
    }

    [Fact]
    public async Task An_event_without_start_and_end_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoException>(() => BusinessEventCommand.CreateBusinessEventAsync(
            new BusinessEvent { OwnerAccountId = 1, Name = "Meeting", EventType = BusinessEventType.Event }));
        Assert.Equal("Calendar start and end time have not empty", error.Message);
    }
}
