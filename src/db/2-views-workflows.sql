-- Transitions with the status of the stages they leave and enter (a transition into the workflow leaves none).
create view vw_WorkflowDefinitionTransitions as
select t.*, f.Status as FromStageStatus, s.Status as ToStageStatus
from WorkflowDefinitionTransitions t
         left join WorkflowDefinitionStages f on f.Id = t.TransitFromStageId
         left join WorkflowDefinitionStages s on s.Id = t.TransitToStageId;
