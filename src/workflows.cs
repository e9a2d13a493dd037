/*
 * Defines the image-upload workflow over an ImgUploadObject. The EXIF read step runs first and
 * writes Position, Upload and Exit back into the data. Two decisions then look at those flags:
 * Exit leads to a branch that logs and ends the workflow, and Upload leads to the branch that runs
 * ImageUpload with the position and annotation fields. Any unhandled step error terminates the
 * workflow.
 */
using GroupDocs.Metadata;
using GroupDocs.Metadata.Common;
using GroupDocs.Metadata.Formats.Image;
using GroupDocs.Metadata.Standards.Exif;
using Newtonsoft.Json;
using RedCorners.ExifLibrary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using WorkflowCore.Primitives;

namespace melneMex
{
    internal class ImgUploadWorkflow : IWorkflow<ImgUploadObject>
    {
        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The engine finds this definition by this Id and Version when a workflow is started.
        /// </summary>
        public string Id => "ImgUploadWorkflow_Id";

        public int Version => 1;

        public void Build(IWorkflowBuilder<ImgUploadObject> builder)
        {
            // Built before the main chain so that the decision below can refer to it. It passes
            // Position without Mission or Notes checks, and none of ImageUpload's outputs are
            // copied back into the data.
            IStepBuilder<ImgUploadObject, ImageUpload> uploadBranch = builder
            .CreateBranch()
                .StartWith<ImageUpload>()
                    .Input(step => step.ImageFile, data => data.ImageFile)
                    .Input(step => step.Position, data => data.Position)
                    .Input(step => step.Name, data => data.Name)
                    .Input(step => step.GlobalVisibility, data => data.GlobalVisibility)
                    .Input(step => step.AnnotationColor, data => data.AnnotationColor)
                    .Input(step => step.Mission, data => data.Mission)
                    .Input(step => step.Notes, data => data.Notes);

            // Logs "TerminateWorkflow" and then ends the workflow, so nothing after the exit
            // decision runs.
            IStepBuilder<ImgUploadObject, LogMessageStep> loggerBranch = builder.CreateBranch()
                    .StartWith<LogMessageStep>()
                    .Input(step => step.Message, data => "TerminateWorkflow")
                    .EndWorkflow();


            // The chain reads EXIF, then branches on Exit, then on Upload; the Position output may
            // be null when the read fails.
            builder.UseDefaultErrorBehavior(WorkflowErrorHandling.Terminate)
                .StartWith<ReadImageExif>()
                    .Input(step => step.ImageFile, data => data.ImageFile)
                    .Input(step => step.UsePosition, data => data.UsePosition)
                    .Input(step => step.Position, data => data.Position) // May null until step
                    .Output(data => data.Position, step => step.Position) // May be null at end.
                    .Output(data => data.Upload, step => step.Upload)
                    .Output(data => data.Exit, step => step.Exit)
                .Decide(data => data.Exit == true)
                    .Branch(true, loggerBranch)
                .Decide(data => data.Upload == true)
                    .Branch(true, uploadBranch);
        }

    }
}
