namespace TorroZo.Common.Workflows;

// Stored as a number (column TaskType); the commands name no value.
public enum WorkflowTaskType
{
}
