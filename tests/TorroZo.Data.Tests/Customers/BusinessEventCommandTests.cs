/*
 * Creates, lists, updates and deletes business events and tasks for one random account, and
 * filters the list by lead, target, completion, free/busy status and start-time bounds. Events
 * come from a helper that books a one-hour slot a given number of days from a shared instant.
 * Every query goes through a second helper that pins the owner account and returns the ids in the
 * order the list gives them.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.BusinessEvents;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class BusinessEventCommandTests
{
    /// <summary>
    /// This field is static so every event in a run is placed relative to one instant, and the
    /// query windows below are measured from that same instant.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// A random owner for each test instance keeps each test's rows apart in the shared database,
    /// so a list holds only that test's events.
    /// </summary>
    private readonly long _account = Random.Shared.NextInt64(1, long.MaxValue);

    private Task<BusinessEvent> EventAsync(string name, int inDays, int freeBusy = 0, long target = 0) =>
        BusinessEventCommand.CreateBusinessEventAsync(new BusinessEvent
        {
            OwnerAccountId = _account, Name = name, EventType = BusinessEventType.Event, StartOnUtc = Now.AddDays(inDays),
            EndOnUtc = Now.AddDays(inDays).AddHours(1), FreeBusyStatus = freeBusy, AssociatedTargetId = target
        });

    private async Task<IEnumerable<long>> FindAsync(BusinessEventQuery query)
    {
        query.OwnerAccountId = _account;
        return (await BusinessEventCommand.GetBusinessEventsAsync(query)).Select(e => e.Id);
    }

    [Fact]
    public async Task Tasks_and_events_are_created_for_targets_and_leads_listed_completed_and_deleted()
    {
        var call = await BusinessEventCommand.CreateBusinessEventAsync(new BusinessEvent
            { OwnerAccountId = _account, Name = "Call", EventType = BusinessEventType.Task, AssociatedLeadId = 4 });
        var meeting = await EventAsync("Meeting", 1, target: 9);
        // A task created without a start time comes back with one filled in.
        Assert.NotNull(call.StartOnUtc);

        // The meeting, created after the call, is listed first, so the list is not in creation
        // order.
        Assert.Equal([meeting.Id, call.Id], await FindAsync(new()));
        Assert.Equal([call.Id], await FindAsync(new() { AssociationData = new() { LeadId = 4 } }));
        Assert.Equal([meeting.Id], await FindAsync(new() { AssociationData = new() { TargetId = 9 } }));
        call.IsCompleted = true;
        Assert.True((await BusinessEventCommand.UpdateBusinessEventAsync(call)).IsCompleted);
        Assert.Equal([call.Id], await FindAsync(new() { IsCompleted = true }));
        Assert.True(await BusinessEventCommand.DeleteBusinessEventAsync(meeting.Id));
        Assert.Equal([call.Id], await FindAsync(new()));
    }

    [Fact]
    public async Task Events_are_found_by_the_time_window_they_overlap_and_by_free_busy_status()
    {
        var meeting = await EventAsync("Meeting", 1, freeBusy: 2);
        var lunch = await EventAsync("Lunch", 1, freeBusy: 1);
        await EventAsync("Fair", 5, freeBusy: 2);

        BusinessEventQuery Week(int? freeBusy) => new()
            { EventType = BusinessEventType.Event, StartOnUtcFrom = Now, StartOnUtcTo = Now.AddDays(2), FreeBusyStatus = freeBusy };
        // The window runs from now to two days ahead. Meeting and Lunch, one day out, fall inside
        // it and the Fair at five days does not; Lunch lists before Meeting.
        Assert.Equal([lunch.Id, meeting.Id], await FindAsync(Week(null)));
        Assert.Equal([meeting.Id], await FindAsync(Week(2)));
        // An event with neither start nor end time is refused with an exception and is not stored.
        var error = await Assert.ThrowsAsync<TorroZoException>(() => BusinessEventCommand.CreateBusinessEventAsync(
            new BusinessEvent { OwnerAccountId = _account, Name = "No time", EventType = BusinessEventType.Event }));
        Assert.Equal("Calendar start and end time have not empty", error.Message);
    }

    [Fact]
    public async Task Events_are_found_with_one_or_no_time_bound()
    {
        var past = await EventAsync("Past", -3);
        var soon = await EventAsync("Soon", 1);

        // With only a lower bound, the event three days back drops out. With only an upper bound,
        // the event a day ahead drops out. With no bound, both are listed.
        Assert.Equal([soon.Id], await FindAsync(new() { EventType = BusinessEventType.Event, StartOnUtcFrom = Now }));
        Assert.Equal([past.Id], await FindAsync(new() { EventType = BusinessEventType.Event, StartOnUtcTo = Now }));
        Assert.Equal([soon.Id, past.Id], await FindAsync(new() { EventType = BusinessEventType.Event }));
    }
}
