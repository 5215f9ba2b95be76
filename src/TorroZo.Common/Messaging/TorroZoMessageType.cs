namespace TorroZo.Common.Messaging;

// Stored as a number (column MessageType); the commands name no value.
public enum TorroZoMessageType
{
}
