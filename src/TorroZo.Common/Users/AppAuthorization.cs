/*
 * Records an app client's authorization for an account and subject, with its status and type kept
 * as strings.
 */
namespace TorroZo.Common.Users;

public class AppAuthorization : BaseEntity
{
    public long AppClientId { get; set; }
    public long AuthorizedTorroZoAccountId { get; set; }
    public string Subject { get; set; }
    public string AuthStatus { get; set; }
    public string Type { get; set; }
}

public class AppAuthorizationCollection : BaseEntityCollection<AppAuthorization>
{
}
