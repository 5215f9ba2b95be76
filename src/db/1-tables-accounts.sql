-- Accounts, users, contacts, app clients and tokens, licences, languages and system settings.
create table TorroZoAccounts
(
    Id                     bigserial primary key,
    Status                 int not null default 0,
    Name                   text,
    AccountType            int not null default 0,
    DefaultSalesChannelId  bigint,
    DefaultCurrencyId      bigint,
    DefaultCurrencyDisplay text,
    DefaultCountryId       bigint,
    PrimaryAdminUserId     bigint,
    CreatedOnUtc           timestamp
);

create table TorroZoAccounts_CustomUserRoles
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint,
    Name      text
);

create table AccountUserRoleAssociations
(
    Id             bigserial primary key,
    Status         int not null default 0,
    AccountId      bigint,
    UserId         bigint,
    CustomRoleId   bigint,
    SystemRoleType int not null default 0
);

create table Users
(
    Id                       bigserial primary key,
    Status                   int not null default 0,
    OwnerAccountId           bigint,
    Username                 text,
    NormalizedUserName       text,
    Email                    text,
    NormalizedEmail          text,
    PhoneNumber              text,
    AssociatedSalesChannelId bigint,
    PasswordHash             text,
    SecurityStamp            text,
    CreatedOnUtc             timestamp
);

-- The passwords of the users migrated from 2017, as MD5 digests.
create table Users_2017_MigrationDataLog
(
    NewUserId    bigint,
    LegacyUserId bigint,
    Md5Password  text,
    Username     text
);

create table UserLogins
(
    UserId        bigint,
    LoginProvider text,
    ProviderKey   text
);

create table UserTokens
(
    Id            bigserial primary key,
    Status        int not null default 0,
    UserId        bigint,
    LoginProvider text,
    Name          text,
    Value         text,
    ExpiresOnUtc  timestamp
);

create table UserClaims
(
    Id     bigserial primary key,
    Status int not null default 0,
    UserId bigint
);

create table Contacts
(
    Id                      bigserial primary key,
    Status                  int not null default 0,
    OwnerAccountId          bigint,
    FirstName               text,
    LastName                text,
    PrimaryEmail            text,
    HomePhoneNumber         text,
    WorkPhoneNumber         text,
    MobilePhoneNumber       text,
    AssociatedAccountId     bigint,
    AssociatedCustomerId    bigint,
    AssociatedCustomerName  text,
    AssignedToUserId        bigint,
    AssignedToUserContactId bigint,
    CreatedOnUtc            timestamp,
    LastUpdatedOnUtc        timestamp
);

create table Contacts_Users
(
    Id                    bigserial primary key,
    Status                int not null default 0,
    ContactId             bigint,
    UserId                bigint,
    EntityAssociationType int not null default 0,
    CreatedOnUtc          timestamp
);

create table Contacts_Accounts
(
    Id                    bigserial primary key,
    Status                int not null default 0,
    ContactId             bigint,
    AccountId             bigint,
    EntityAssociationType int not null default 0,
    CreatedOnUtc          timestamp
);

create table Contacts_Customers
(
    Id                    bigserial primary key,
    Status                int not null default 0,
    ContactId             bigint,
    CustomerId            bigint,
    EntityAssociationType int not null default 0,
    IsPrimaryContact      boolean,
    CreatedOnUtc          timestamp
);

create table AppClients
(
    Id           bigserial primary key,
    Status       int not null default 0,
    Name         text,
    ClientId     text,
    ClientSecret text,
    Type         int not null default 0
);

create table AppTokens
(
    Id              bigserial primary key,
    Status          int not null default 0,
    AppClientId     bigint,
    AuthorizationId bigint,
    Subject         text,
    TokenStatus     text,
    TokenType       int not null default 0
);

create table AppAuthorizations
(
    Id                         bigserial primary key,
    Status                     int not null default 0,
    AppClientId                bigint,
    AuthorizedTorroZoAccountId bigint,
    Subject                    text,
    AuthStatus                 text,
    Type                       text
);

create table Licenses
(
    Id                         bigserial primary key,
    Status                     int not null default 0,
    Name                       text,
    SysIdentifier              text,
    AssociatedProductId        bigint,
    AssociatedProductVariantId bigint
);

-- The product, account and order of an entitlement come from its licence and order item (vw_Licenses_Entitlements).
create table Licenses_Entitlements
(
    Id                      bigserial primary key,
    Status                  int not null default 0,
    LicenseId               bigint,
    CustomerId              bigint,
    AssociatedOrderItemId   bigint,
    LicenseCreatedOnUtc     timestamp,
    LicenseTrialEndedOnUtc  timestamp,
    LicenseActivatedOnUtc   timestamp,
    LicenseDeactivatedOnUtc timestamp,
    NextRenewalOnUtc        timestamp,
    LastRenewedOnUtc        timestamp
);

create table Languages
(
    Id     bigserial primary key,
    Status int not null default 0
);

create table Languages_Sites
(
    LanguageId bigint,
    SiteId     bigint
);

create table Languages_Accounts
(
    LanguageId bigint,
    AccountId  bigint
);

create table SystemSettings
(
    Id     bigserial primary key,
    Status int not null default 0,
    Name   text,
    Value  text
);
