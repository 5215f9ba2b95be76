namespace TorroZo.Common.Users;

public class AppClient : BaseEntity
{
    public string Name { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public AppClientConsentType Type { get; set; }
}

// Stored as a number in AppClients.Type.
public enum AppClientConsentType
{
}
