namespace TorroZo.Common.Messaging;

// Stored as a number (column SenderType); the commands name no value.
public enum TorroZoMessageSenderType
{
}
