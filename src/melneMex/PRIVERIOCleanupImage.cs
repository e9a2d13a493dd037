using System;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using GeoCoordinatePortable;
using NLog;


/* Workflow Data: priverio.cs */
/* Workflow Steps*/

/* Run clean ups: reset sensor state, delete state in docker container,
 * handle uploading, or other things. */

namespace melneMex
{
    /// <summary>
    /// Placeholder cleanup step: it only logs the image and position, then waits one second before
    /// letting the workflow continue.
    /// </summary>
    public class PRIVERIOCleanupImage : StepBody
    {
        private Logger log = LogManager.GetCurrentClassLogger();
        public String ImageFile { get; set; }
        public mavnetImagePosition Position { get; set; }

        public override ExecutionResult Run(IStepExecutionContext context)
        {
            // Position must be set before this step runs; a null Position throws here, unlike
            // PRIVERIOProcessImage, which accepts null.
            log.Info("Running on {0} at {1}",ImageFile,Position.ToString());
            Thread.Sleep(1000);

            return ExecutionResult.Next();
        }
    }
}
