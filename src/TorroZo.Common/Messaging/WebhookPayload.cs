namespace TorroZo.Common.Messaging;

// A message sent to a webhook; stored with the other messages.
public class WebhookPayload : TorroZoMessage
{
}

public class WebhookPayloadCollection : BaseEntityCollection<WebhookPayload>
{
}
