/*
 * Adds to DbCentre the query objects for workflows and their definitions, with stages, tasks and
 * transitions, and for jobs, messages, message senders and templates, mail accounts and mail
 * servers.
 */
using TorroZo.Common.Messaging;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public RestmeDbQuery<Workflow> Workflows => new(this, "Workflows");
    public RestmeDbQuery<WorkflowDefinition> WorkflowDefinitions => new(this, "WorkflowDefinitions");
    public RestmeDbQuery<WorkflowDefinitionStage> WorkflowDefinitionStages => new(this, "WorkflowDefinitionStages");
    /// <summary>
    /// WorkflowTask rows are read from the WorkflowDefinitionTasks table.
    /// </summary>
    public RestmeDbQuery<WorkflowTask> WorkflowDefinitionTasks => new(this, "WorkflowDefinitionTasks");
    /// <summary>
    /// Writes go to WorkflowDefinitionTransitions, while selects read
    /// vw_WorkflowDefinitionTransitions.
    /// </summary>
    public RestmeDbQuery<WorkflowTransition> WorkflowDefinitionTransitions =>
        new(this, "WorkflowDefinitionTransitions") { CustomSelectTableSource = "vw_WorkflowDefinitionTransitions" };
    public RestmeDbQuery<Job> Jobs => new(this, "Jobs");
    public RestmeDbQuery<TorroZoMessage> Messages => new(this, "Messages");
    public RestmeDbQuery<TorroZoMessageSender> MessageSenders => new(this, "MessageSenders");
    public RestmeDbQuery<TorroZoMessageTemplate> MessageTemplates => new(this, "MessageTemplates");
    public RestmeDbQuery<MailAccount> MailAccounts => new(this, "MailAccounts");
    public RestmeDbQuery<TorroZoMailServer> MailServers => new(this, "MailServers");
}
