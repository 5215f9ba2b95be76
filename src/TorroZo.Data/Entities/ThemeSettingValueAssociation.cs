/*
 * Links an entity field value to a site theme in its own table, adding SiteThemeId as a foreign
 * key.
 */
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Entities
{
    [RestmeTable("EntityFieldValues_SiteThemeTemplate", ExcludedColumns = new[] { "Id", "Status" })]
    public class ThemeSettingValueAssociation : EntityFieldValueAssociation
    {
        [RestmeDbColumn(RestmeDbColumnType.ForeignKey, null, "SiteThemeId")]
        public long SiteThemeId { set; get; }
    }
}
