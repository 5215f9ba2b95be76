/*
 * An account's form whose Form.io template is kept in one JSON database column, with a collection
 * of forms.
 */
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Common.Forms;

public class DataForm : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Stored as one json value, not as separate columns.
    /// </summary>
    [RestmeDbColumn(dbType: "json")]
    public FormIoTemplateConfig FormIoTemplateConfig { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class DataFormCollection : BaseEntityCollection<DataForm>
{
}

// The Form.io template of a form: its components.
public class FormIoTemplateConfig
{
    public List<object> Components { get; set; }
}
