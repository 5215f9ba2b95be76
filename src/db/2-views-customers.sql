create view vw_Customers as
select *
from Customers;

create view vw_Addresses as
select *
from Addresses;

-- The currencies of accounts: Id is the currency's, with the display of the account's base currency.
create view vw_AccountCurrencies as
select c.Id,
       c.Name,
       c.Display,
       c.ThreeLetterCode,
       c.CurrencyType,
       ca.AccountId,
       ca.Status,
       ca.IsBaseCurrency,
       ca.ExchangeRateToBaseCurrency,
       ca.LastUpdatedByAccountOnUtc,
       (select b.Display
        from Currencies_Accounts bca
                 join Currencies b on b.Id = bca.CurrencyId
        where bca.AccountId = ca.AccountId
          and bca.IsBaseCurrency
        limit 1) as BaseCurrencyDisplay
from Currencies_Accounts ca
         join Currencies c on c.Id = ca.CurrencyId;

-- The targets with the lead that each was converted to.
create view vw_Targets as
select t.*,
       (select max(cl.LeadId) from Targets_ConvertedLeads cl where cl.TargetId = t.Id) as ConvertedLeadId
from Targets t;

-- The campaigns with each contact, customer, lead or target enrolled in them.
create view vw_ContactCampaigns as
select c.*, a.ContactId
from Campaigns c
         join Contacts_Campaigns a on a.CampaignId = c.Id;

create view vw_CustomerCampaigns as
select c.*, a.CustomerId
from Campaigns c
         join Customers_Campaigns a on a.CampaignId = c.Id;

create view vw_LeadCampaigns as
select c.*, a.LeadId
from Campaigns c
         join Leads_Campaigns a on a.CampaignId = c.Id;

create view vw_TargetCampaigns as
select c.*, a.TargetId
from Campaigns c
         join Targets_Campaigns a on a.CampaignId = c.Id;
