using NLog;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace melneMex
{
    /// <summary>
    /// Workflow step that writes its Message to the log (used before EndWorkflow on the terminate branches).
    /// </summary>
    public class LogMessageStep : StepBody
    {
        private Logger log = LogManager.GetCurrentClassLogger();
        public string Message { get; set; }

        public override ExecutionResult Run(IStepExecutionContext context)
        {
            log.Info("Workflow {0}: {1}", context?.Workflow?.Id, Message);
            return ExecutionResult.Next();
        }
    }
}
