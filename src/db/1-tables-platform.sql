-- Accounts and site products: the tables that the health checks read.
create table Accounts
(
    Id           bigserial primary key,
    Status       int       not null default 0,
    CreatedOnUtc timestamp not null default sysutcdatetime()
);

create table OSiteProducts
(
    Id           bigserial primary key,
    Status       int       not null default 0,
    CreatedOnUtc timestamp not null default sysutcdatetime()
);
