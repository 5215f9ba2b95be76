/*
 * Adds to DbCentre the query objects for customers and customer groups, addresses and their
 * owners, countries, currencies and the marketing records. These marketing records are leads,
 * targets, opportunities, campaigns and business events, together with their link tables. Each
 * property builds a new query object on every read, bound to this DbCentre. Most name their table
 * directly. Customers, currency links and targets use their own query classes.
 */
using TorroZo.Common.Addresses;
using TorroZo.Common.Directory;
using TorroZo.Common.Entities;
using TorroZo.Common.Marketing;
using TorroZo.Common.Sales;
using TorroZo.Data.Countries;
using TorroZo.Data.Customers;
using TorroZo.Data.Customers.Entities;
using TorroZo.Data.Marketing;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    /// <summary>
    /// Selects through this query read vw_Customers rather than a table.
    /// </summary>
    public CustomerDbQuery Customers => new(this);
    /// <summary>
    /// Reads EntityCategories_Customer; the next property, with a near-identical name, reads the
    /// separate EntityCategories_CustomerGroup table.
    /// </summary>
    public RestmeDbQuery<EntityCategoryCustomerInGroupAssociation> EntityCategoryCustomerInGroupAssociations =>
        new(this, "EntityCategories_Customer");
    public RestmeDbQuery<EntityCategoryAssociation> EntityCategoryCustomerGroupAssociations =>
        new(this, "EntityCategories_CustomerGroup");
    public RestmeDbQuery<Address> Addresses => new(this, "Addresses");
    /// <summary>
    /// Addresses are linked to their owners through one table per owner kind: accounts, customers
    /// and contacts.
    /// </summary>
    public RestmeDbQuery<AddressAccountAssociation> AddressOwnerAccountAssociations =>
        new(this, "AddressOwners_Accounts");
    public RestmeDbQuery<AddressCustomerAssociation> AddressOwnerCustomerAssociations =>
        new(this, "AddressOwners_Customers");
    public RestmeDbQuery<AddressContactAssociation> AddressOwnerContactAssociations =>
        new(this, "AddressOwners_Contacts");
    public RestmeDbQuery<AddressLocation> AddressLocations => new(this, "AddressLocations");
    public RestmeDbQuery<Country> Countries => new(this, "Countries");
    public RestmeDbQuery<CountryInAccountAssociation> CountriesInAccounts => new(this, "Countries_Accounts");
    public RestmeDbQuery<CountryInSalesChannelAssociation> CountriesInSalesChannels =>
        new(this, "Countries_SalesChannels");
    /// <summary>
    /// ShippingMethods_Countries is the same table that ShippingMethodCountries reads through its
    /// view. Here it is mapped to a different entity type and is read directly from the table.
    /// </summary>
    public RestmeDbQuery<CountryInShippingMethodAssociation> CountriesInShippingMethods =>
        new(this, "ShippingMethods_Countries");
    public RestmeDbQuery<CountryInSiteAssociation> CountriesInSites => new(this, "Countries_Sites");
    public RestmeDbQuery<Currency> Currencies => new(this, "Currencies");
    /// <summary>
    /// Currency links and targets use their own query classes instead of a generic query with a
    /// table name.
    /// </summary>
    public CurrencyInAccountDbQuery CurrenciesInAccounts => new(this);
    public RestmeDbQuery<Lead> Leads => new(this, "Leads");
    public TargetDbQuery Targets => new(this);
    public RestmeDbQuery<Opportunity> Opportunities => new(this, "Opportunities");
    public RestmeDbQuery<Campaign> Campaigns => new(this, "Campaigns");
    public RestmeDbQuery<CampaignType> CampaignTypes => new(this, "CampaignTypes");
    public RestmeDbQuery<ContactCampaignAssociation> ContactCampaignAssociations => new(this, "Contacts_Campaigns");
    public RestmeDbQuery<CustomerCampaignAssociation> CustomerCampaignAssociations =>
        new(this, "Customers_Campaigns");
    public RestmeDbQuery<LeadCampaignAssociation> LeadCampaignAssociations => new(this, "Leads_Campaigns");
    public RestmeDbQuery<TargetCampaignAssociation> TargetCampaignAssociations => new(this, "Targets_Campaigns");
    public RestmeDbQuery<BusinessEvent> BusinessEvents => new(this, "Business_Events");
    public RestmeDbQuery<BusinessEventTargetAssociation> BusinessEventTargetAssociations =>
        new(this, "Business_Events_Targets");
    public RestmeDbQuery<BusinessEventLeadAssociation> BusinessEventLeadAssociations =>
        new(this, "Business_Events_Leads");
}
