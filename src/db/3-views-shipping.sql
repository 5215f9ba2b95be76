-- The sites of shipping methods, with their names (from the sites' view).
create view vw_ShippingMethods_Sites as
select sms.*,
       s.Name              as SiteName,
       s.DefaultDomainName as SiteDefaultDomainName
from ShippingMethods_Sites sms
         left join vw_OSites s on s.Id = sms.SiteId;
