namespace TorroZo.Common.Accounts;

public class TorroZoAccount : BaseEntity
{
}
