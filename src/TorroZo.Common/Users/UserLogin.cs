/*
 * An external login, identified by its provider and that provider's key.
 */
namespace TorroZo.Common.Users;

public class UserLogin
{
    public string LoginProvider { get; set; }
    public string ProviderKey { get; set; }
}
