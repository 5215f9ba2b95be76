namespace TorroZo.Common.Users;

public class UserToken : BaseEntity
{
    public UserToken()
    {
    }

    public UserToken(long userId, string loginProvider, string name)
    {
        UserId = userId;
        LoginProvider = loginProvider;
        Name = name;
    }

    public long UserId { get; set; }
    public string LoginProvider { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public DateTime? ExpiresOnUtc { get; set; }

    // A token is cached under its user, provider and name, which is how it is looked up.
    public override string SearchIndexId => $"{UserId}_{LoginProvider}_{Name}";
}
