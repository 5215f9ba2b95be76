-- Promotion codes and criteria with their promotion's account, links, status and dates.
create view vw_Promotions_Codes as
select c.*,
       p.AccountId,
       p.SiteId,
       p.SalesChannelId,
       p.Status       as PromotionStatus,
       p.StartFromUtc as PromotionStartFromUtc,
       p.EndOnUtc     as PromotionEndOnUtc
from Promotions_Codes c
         left join Promotions p on p.Id = c.PromotionId;

create view vw_Promotions_Criteria as
select c.*,
       p.AccountId,
       p.Status       as PromotionStatus,
       p.StartFromUtc as PromotionStartOnUtc,
       p.EndOnUtc     as PromotionEndOnUtc
from Promotions_Criteria c
         left join Promotions p on p.Id = c.PromotionId;

-- The countries and address locations of shipping methods, with their names.
create view vw_ShippingMethods_Countries as
select smc.*,
       c.Name               as CountryName,
       c.ThreeLetterIsoCode as CountryThreeLetterIsoCode
from ShippingMethods_Countries smc
         left join Countries c on c.Id = smc.CountryId;

create view vw_ShippingMethods_AddressLocations as
select sml.*,
       l.LongName as AddressLocationName
from ShippingMethods_AddressLocations sml
         left join AddressLocations l on l.Id = sml.AddressLocationId;

-- The ids of every category under a tax category, at any depth.
create function fn_TaxCategories_GetHierarchicalChildrenIds(parentCategoryId bigint)
    returns table (childId bigint)
    language sql stable as
$$
with recursive children as (select Id
                            from TaxCategories
                            where ParentId = parentCategoryId
                            union
                            select c.Id
                            from TaxCategories c
                                     join children p on c.ParentId = p.Id)
select Id
from children
$$;
