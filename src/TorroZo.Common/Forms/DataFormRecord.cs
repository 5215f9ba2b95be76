/*
 * A record submitted to a form, with its collection.
 */
namespace TorroZo.Common.Forms;

public class DataFormRecord : BaseEntity
{
    public long FormId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class DataFormRecordCollection : BaseEntityCollection<DataFormRecord>
{
}
