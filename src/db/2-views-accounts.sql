create view vw_Accounts as
select *
from TorroZoAccounts;

-- A user with its own contact (Contacts_Users, association 0): the contact's names, and the first customer
-- and account that the contact is tied to.
create view vw_Users as
select u.*,
       c.Id                                                  as AssociatedContactId,
       c.FirstName                                           as AssociatedContactFirstName,
       c.LastName                                            as AssociatedContactLastName,
       (select cc.CustomerId
        from Contacts_Customers cc
        where cc.ContactId = c.Id
        order by cc.Id
        limit 1)                                             as AssociatedCustomerId,
       (select ca.AccountId
        from Contacts_Accounts ca
        where ca.ContactId = c.Id
        order by ca.Id
        limit 1)                                             as AssociatedAccountId
from Users u
         left join Contacts c on c.Id = (select cu.ContactId
                                         from Contacts_Users cu
                                         where cu.UserId = u.Id
                                           and cu.EntityAssociationType = 0
                                         order by cu.Id
                                         limit 1);

create view vw_Contacts as
select *
from Contacts;

-- An entitlement with its licence's product and identifier, the account that sells the product and the order of
-- its order item.
create view vw_Licenses_Entitlements as
select e.*,
       p.AccountId                  as OwnerAccountId,
       l.AssociatedProductId,
       l.AssociatedProductVariantId,
       l.SysIdentifier              as LicenseSysIdentifier,
       i.OrderId                    as AssociatedOrderId
from Licenses_Entitlements e
         left join Licenses l on l.Id = e.LicenseId
         left join Products p on p.Id = l.AssociatedProductId
         left join SalesOrderItems i on i.Id = e.AssociatedOrderItemId;
