namespace TorroZo.Common.Products;

// A product offered to a promoter's sales channel (a row of Products_Promoting).
public class PromoterProductAssociation : BaseEntity
{
    public PromoterProductApprovalStatus? ApprovalStatus { get; set; }
    public DateTime? ApprovedOnUtc { get; set; }
    public long PromoterProductCategoryId { get; set; }
}

public class PromoterProductAssociationCollection : BaseEntityCollection<PromoterProductAssociation>
{
}

public enum PromoterProductApprovalStatus
{
    PENDING = 0,
    IMPORTED = 1
}
