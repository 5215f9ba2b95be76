-- Workflows and their definitions, stages, tasks and transitions; jobs; messages, message senders and
-- templates; mail accounts and mail servers.
create table Workflows
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    AccountId            bigint,
    WorkflowDefinitionId bigint,
    CurrentStageId       bigint
);

create table WorkflowDefinitions
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint
);

create table WorkflowDefinitionStages
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    WorkflowDefinitionId bigint,
    Name                 text
);

create table WorkflowDefinitionTasks
(
    Id              bigserial primary key,
    Status          int not null default 0,
    WorkflowStageId bigint,
    TaskType        int not null default 0
);

create table WorkflowDefinitionTransitions
(
    Id                              bigserial primary key,
    Status                          int not null default 0,
    AccountId                       bigint,
    WorkflowDefinitionId            bigint,
    TransitFromStageId              bigint,
    TransitToStageId                bigint,
    ToStageExecutionTriggerType     int not null default 0,
    TargetSystemEntityFullClassName text,
    TargetCustomEntityId            bigint,
    SiteId                          bigint,
    SalesChannelId                  bigint
);

create table Jobs
(
    Id                        bigserial primary key,
    Status                    int not null default 0,
    AccountId                 bigint,
    JobType                   int not null default 0,
    WorkflowDefinitionId      bigint,
    CurrentWorkflowStageId    bigint,
    AttemptedByWorkflowId     bigint,
    AttemptedByWorkflowTaskId bigint,
    SystemEntityRecordId      bigint,
    CustomEntityRecordId      bigint
);

create table Messages
(
    Id                          bigserial primary key,
    Status                      int not null default 0,
    MessageType                 int not null default 0,
    CreatedByUserId             bigint,
    AssociatedMessageTemplateId bigint,
    AssociatedJobId             bigint,
    RecipientAddressesInString  text,
    IsSent                      boolean,
    SentOnUtc                   timestamp,
    ResponseContent             text
);

create table MessageSenders
(
    Id             bigserial primary key,
    Status         int not null default 0,
    AccountId      bigint,
    SiteId         bigint,
    SalesChannelId bigint,
    SenderType     int not null default 0,
    MessageType    int not null default 0
);

create table MessageTemplates
(
    Id                       bigserial primary key,
    Status                   int not null default 0,
    AccountId                bigint,
    SiteId                   bigint,
    SalesChannelId           bigint,
    SystemDefinedActionId    text,
    AssociatedWorkflowId     bigint,
    AssociatedWorkflowTaskId bigint,
    MessageType              int not null default 0,
    MessageSenderId          bigint,
    Name                     text,
    MessageTitle             text,
    CreatedOnUtc             timestamp
);

create table MailAccounts
(
    Id                          bigserial primary key,
    Status                      int not null default 0,
    OwnerAccountId              bigint,
    OwnerUserId                 bigint,
    SharedUserId                bigint,
    AssociatedDomainId          bigint,
    IsExternalAccount           boolean,
    IntegratedMailAccountUserId bigint,
    LastSpamReportSentOnUtc     timestamp
);

create table MailServers
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    AuthorizedIpInString text
);
