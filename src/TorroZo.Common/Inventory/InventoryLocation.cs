using TorroZo.Common.Entities;

namespace TorroZo.Common.Inventory;

// An account's place where stock is kept: an entity category of the account.
public class InventoryLocation : EntityCategory
{
    public string LocationCode { get; set; }
}

public class InventoryLocationCollection : BaseEntityCollection<InventoryLocation>
{
}
