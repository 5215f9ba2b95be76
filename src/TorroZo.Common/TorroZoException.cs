/*
 * Platform exceptions: a general one that records whether it was logged (true by default), a
 * database one with an event id and name, and a security one.
 */
namespace TorroZo;

public class TorroZoException(string message, bool logged = true) : Exception(message)
{
    public bool Logged { get; } = logged;
}

public class TorroZoDbException(string message, int eventId = 0, string eventName = null) : Exception(message)
{
    public int EventId { get; } = eventId;
    public string EventName { get; } = eventName;
}

public class TorroZoSecurityException(string message) : Exception(message)
{
}
