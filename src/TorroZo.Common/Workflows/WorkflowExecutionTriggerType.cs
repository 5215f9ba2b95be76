namespace TorroZo.Common.Workflows;

// Stored as a number: the transitions' SQL compares it with 30 (both triggers).
public enum WorkflowExecutionTriggerType
{
    Both = 30
}
