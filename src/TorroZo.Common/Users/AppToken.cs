/*
 * Holds a token issued to an app client under an authorization, with its subject, a status string
 * and a token type.
 */
namespace TorroZo.Common.Users;

public class AppToken : BaseEntity
{
    public long AppClientId { get; set; }
    public long AuthorizationId { get; set; }
    public string Subject { get; set; }
    public string TokenStatus { get; set; }
    public AppTokenType TokenType { get; set; }
}

public class AppTokenCollection : BaseEntityCollection<AppToken>
{
}

// Stored as a number in AppTokens.TokenType.
public enum AppTokenType
{
}
