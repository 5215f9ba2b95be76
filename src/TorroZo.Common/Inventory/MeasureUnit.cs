/*
 * An account's unit of measure, the unit it was cloned from, and a collection.
 */
namespace TorroZo.Common.Inventory;

public class MeasureUnit : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public long CloneFromMeasureUnitId { get; set; }
}

public class MeasureUnitCollection : BaseEntityCollection<MeasureUnit>
{
}
