/*
 * A mail server and its authorized IPs, kept as one string.
 */
namespace TorroZo.Common.Messaging;

public class TorroZoMailServer : BaseEntity
{
    public string AuthorizedIpInString { get; set; }
}

public class TorroZoMailServerCollection : BaseEntityCollection<TorroZoMailServer>
{
}
