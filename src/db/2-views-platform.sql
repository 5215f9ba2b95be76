create view vw_Accounts as
select *
from Accounts;
