/*
 * Maps a country-to-site link row in the Countries_Sites table, carrying just the two ids.
 */
using TorroZo.Common.Directory;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Countries
{
    /// <summary>
    /// Id and Status are listed as excluded columns, leaving CountryId and SiteId as the mapped
    /// data.
    /// </summary>
    [Restme.Dapper.Common.RestmeTable("Countries_Sites", ExcludedColumns = new[] {"Id", "Status"})]
    public class CountryInSiteAssociation : BaseEntity
    {
        [RestmeDbColumn(RestmeDbColumnType.DataColumn,ColumnName = "CountryId")]
        public long CountryId { get; set; }
        
        [RestmeDbColumn(RestmeDbColumnType.DataColumn,ColumnName = "SiteId")]
        public long SiteId { get; set; }

        public CountryInSiteAssociation() : base()
        {
            
        }
    }
}
