/*
 * Adds to DbCentre the query objects for promotions, tax rates and categories, shipping methods
 * with their sites, countries, locations and sales channels, and shipping rates. The promotion
 * codes and criteria, and the shipping method site, country and location links, use small query
 * classes. These classes write to a table and read from its view. The link associations are also
 * exposed as plain queries that take no table name.
 */
using TorroZo.Common.Promotions;
using TorroZo.Common.Shipping;
using TorroZo.Common.Taxes;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public RestmeDbQuery<Promotion> Promotions => new(this, "Promotions");
    public PromotionCodeDbQuery PromotionCodes => new(this);
    public PromotionCriterionDbQuery PromotionCriteria => new(this);

    public RestmeDbQuery<TaxRate> TaxRates => new(this, "TaxRates");
    public RestmeDbQuery<TaxCategory> TaxCategories => new(this, "TaxCategories");

    public RestmeDbQuery<ShippingMethod> ShippingMethods => new(this, "ShippingMethods");
    /// <summary>
    /// These three read enriched link rows through views, while the four association properties
    /// below use plain link types.
    /// </summary>
    public ShippingMethodSiteDbQuery ShippingMethodSites => new(this);
    public ShippingMethodCountryDbQuery ShippingMethodCountries => new(this);
    public ShippingMethodLocationDbQuery ShippingMethodLocations => new(this);
    /// <summary>
    /// These four take only the DbCentre and pass no table name, so the base query's own
    /// constructor decides the table.
    /// </summary>
    public RestmeDbQuery<ShippingMethodSiteAssociation> ShippingMethodSiteAssociations => new(this);
    public RestmeDbQuery<ShippingMethodCountryAssociation> ShippingMethodCountryAssociations => new(this);
    public RestmeDbQuery<ShippingMethodLocationAssociation> ShippingMethodLocationAssociations => new(this);
    public RestmeDbQuery<ShippingMethodSalesChannelAssociation> ShippingMethodSalesChannelAssociations => new(this);
    public RestmeDbQuery<ShippingRate> ShippingRates => new(this, "ShippingRates");
    public RestmeDbQuery<ShippingRateGroup> ShippingRateGroups => new(this, "ShippingRateGroups");
}

// The tables below are read through views that add their promotion's or their linked entity's columns.
public class PromotionCodeDbQuery(RestmeDb db) : RestmeDbQuery<PromotionCode>(db, "Promotions_Codes")
{
    /// <summary>
    /// Writes through this query target Promotions_Codes, while selects come from
    /// vw_Promotions_Codes.
    /// </summary>
    public override string CustomSelectTableSource => "vw_Promotions_Codes";
}

public class PromotionCriterionDbQuery(RestmeDb db) : RestmeDbQuery<PromotionCriterion>(db, "Promotions_Criteria")
{
    public override string CustomSelectTableSource => "vw_Promotions_Criteria";
}

public class ShippingMethodSiteDbQuery(RestmeDb db) : RestmeDbQuery<ShippingMethodSite>(db, "ShippingMethods_Sites")
{
    public override string CustomSelectTableSource => "vw_ShippingMethods_Sites";
}

public class ShippingMethodCountryDbQuery(RestmeDb db)
    : RestmeDbQuery<ShippingMethodCountry>(db, "ShippingMethods_Countries")
{
    public override string CustomSelectTableSource => "vw_ShippingMethods_Countries";
}

/// <summary>
/// Locations here are address locations, so the link table is ShippingMethods_AddressLocations and
/// is read through the view of that name.
/// </summary>
public class ShippingMethodLocationDbQuery(RestmeDb db)
    : RestmeDbQuery<ShippingMethodLocation>(db, "ShippingMethods_AddressLocations")
{
    public override string CustomSelectTableSource => "vw_ShippingMethods_AddressLocations";
}
