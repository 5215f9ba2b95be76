/*
 * Maps a row linking a file item to a product picture with variant, sort order and default flag;
 * Id is an alias of FileItemId, so setting Id to 42 sets FileItemId to 42.
 */
namespace TorroZo.Data;

[RestmeTable("FileItems_ProductPictures", ExcludedColumns = ["Id", "Status"])]
public class ProductPictureFileItemAssociation : BaseEntity
{
    public override long Id
    {
        get => FileItemId;
        set => FileItemId = value;
    }

    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long FileItemId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long ProductId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long ProductVariantId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.INT)]
    public int SortOrder { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.Boolean)]
    public bool IsDefaultPicture { get; set; }
}
