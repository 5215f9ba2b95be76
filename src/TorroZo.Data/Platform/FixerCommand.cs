/*
 * Finds records that need repair: customers lacking a primary contact or default addresses, site
 * products without a permalink, and product routes without an entity category. The two site
 * queries merge two sources. First a synchronous Elasticsearch query capped at 10,000 hits is run
 * and its Active documents are kept. Then a database query runs, and its rows are appended only
 * when no item with the same Id is already present, so the search index wins on overlap. The
 * customer queries read the database alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Nest;
using TorroZo.Common.Customers;
using TorroZo.Common.Sites;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Platform;

public static class FixerCommand
{
    #region Customers

    public static async Task<CustomerCollection> GetAllCustomersWithNoPrimaryContact()
    {
        using var db = new DbCentre();
        // Selects customers with status 10 and no primary contact id that still have at least one
        // status 10 contact in vw_Contacts.
        return await db.Customers
            .Query("status=10 and associatedPrimaryContactId is null and " +
                   " (select count(c.id) from vw_Contacts c where c.AssociatedCustomerId = vw_Customers.Id and c.status=10)>0")
            .FetchAsync<Customer, CustomerCollection>();
    }

    #endregion
    

    #region OROutCMS -> OSSites

    public static async Task<OSiteProductCollection> GetAllSiteProductsWithNoRoutesAsync()
    {
        var result = new OSiteProductCollection();
        var elasticData = OeCore.Instance.Elastic.Search<OSiteProduct>(q =>
        {
            return q
                .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteProduct)))
                .From(0).Size(10000).Query(q1 => q1.Bool(q2
                    => q2.MustNot(
                        q3 => q3.Exists(q4 => q4.Field(q5 => q5.DefaultPermalink)))));
        });
        // An invalid response or zero hits leaves result empty, and the database rows then make up
        // the whole answer.
        if (elasticData.IsValid && elasticData.Total > 0)
        {
            result.AddRange(elasticData.Documents.Where(item => item.Status == EntityStatus.Active));
        }

        using var db = new DbCentre();
        var databaseItems = await db.OSiteProducts
            .Query("PermalinkUrlExpression is null and status=10")
            .FetchAsync<OSiteProduct, OSiteProductCollection>();
        if (databaseItems?.Count > 0)
        {
            var resultsFromDb =
                databaseItems.Where(item => result.All(c => c.Id != item.Id));
            if (resultsFromDb != null && resultsFromDb.Count() > 0)
                result.AddRange(resultsFromDb);
        }

        return result;
    }

    public static async Task<OSiteRouteCollection> GetAllSiteProductRoutesWithNoEntityCategoryAsync()
    {
        var result = new OSiteRouteCollection();
        var elasticData = OeCore.Instance.Elastic.Search<OSiteRoute>(q =>
        {
            return q
                .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteRoute)))
                .From(0).Size(10000).Query(q1 => q1.Bool(q2
                    => q2.Must(q3
                            => q3.Term(q4 => q4.Field(f => f.EntityCategoryId).Value(0)),
                        q5 =>
                            q5.LongRange(a => a.Field(f => f.ProductId).GreaterThan(1)))));
        });
        if (elasticData.IsValid && elasticData.Total > 0)
        {
            result.AddRange(elasticData.Documents.Where(item => item.Status == EntityStatus.Active));
        }

        using var db = new DbCentre();
        // The database side uses productId above 0 and a null EntityCategoryId, and its rows are
        // merged by Id the same way as for site products.
        var databaseItems = await db.OSiteRoutes
            .Query("productId>0 and EntityCategoryId is null")
            .FetchAsync<OSiteRoute, OSiteRouteCollection>();
        if (databaseItems?.Count > 0)
        {
            var resultsFromDb =
                databaseItems.Where(item => result.All(c => c.Id != item.Id));
            if (resultsFromDb != null && resultsFromDb.Count() > 0)
                result.AddRange(resultsFromDb);
        }

        return result;
    }

#endregion


    #region Addresses

    public static async Task<CustomerCollection> GetAllCustomersWithNoDefaultPrimaryAddresses()
    {
        using var db = new DbCentre();
        // Requires status 10, at least one of the three default address ids null, at least one
        // AddressOwners_Customers link, and at least one owned address in vw_Addresses that is
        // neither static nor a static copy.
        return await db.Customers.Query("status=10 " +
                                        "and " +
                                        "(DefaultBillingAddressId is null or DefaultShippingAddressId is null or DefaultPremiseAddressId is null) " +
                                        "and " +
                                        "(select count(c.addressId) from AddressOwners_Customers c where c.CustomerId = vw_Customers.Id)>0 " +
                                        "and" +
                                        "(select count(a.id) from vw_Addresses a where ISNULL(a.StaticCopyOfAddressId,0)=0 and a.IsStaticAddress=0 and a.OwnerCustomerId=vw_Customers.Id)>0")
            .FetchAsync<Customer, CustomerCollection>();
    }

    #endregion
}
