-- The orders that the summary report reads; the categories below a sales channel category, at any depth.
create view vw_SalesOrders as
select Id,
       Status,
       AccountId,
       OrderStatus,
       OrderTotalExclTax,
       OrderTotalTax,
       CurrencyRateToBaseCurrency,
       CreatedOnUtc
from SalesOrders;

create function fn_SalesChannelCategories_GetHierarchicalChildrenIds(parentCategoryId bigint)
    returns table (childId bigint)
    language sql stable as
$$
with recursive children(categoryId) as (select c.Id
                                         from SalesChannelCategories c
                                         where c.ParentId = parentCategoryId
                                         union
                                         select c.Id
                                         from SalesChannelCategories c
                                                  join children on c.ParentId = children.categoryId)
select categoryId
from children
$$;
