/*
 * Defines the workflow that takes one PRIVERIOImage through ML processing and then either ends the
 * workflow or uploads the resulting image. It also holds the container directory paths that the
 * steps use. The paths are static, so the constructor's configured values apply process-wide and
 * must be set before PRIVERIOProcessImage or CleanupDockerDirectories read them. Build copies
 * PRIVERIOProcessImage's outputs back into the data object, then decides on Exit and on Upload.
 */
using System;
using System.Linq.Expressions;

using System.IO;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using WorkflowCore.Interface;
using WorkflowCore.Primitives;
using WorkflowCore.Models;
using NLog;

/* Workflow Steps*/

namespace melneMex
{
    public class PRIVERIOWorkflow : IWorkflow<PRIVERIOImage> 
    {
        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These defaults hold until a PRIVERIOWorkflow is constructed; every construction
        /// overwrites them from configuration.
        /// </summary>
        public static String docker_shared_directory = "/mnt/container";
        public static String docker_image_directory = "/mnt/container/images";
        public static String docker_output_directory = "/mnt/container/output";
        public static String processed_img_directory = "/mnt/data/mission/processed_images";

        public PRIVERIOWorkflow() 
        {
            IConfigurationRoot config = mavnetConfig.GetInstance().appConfig;

            docker_shared_directory = config.GetValue<String>("PRIVERIO_DockerShare","/mnt/container");
            // The image and output directories always derive from the configured share, so a share
            // S gives S/images and S/output.
            docker_image_directory = Path.Combine(docker_shared_directory, "images");
            docker_output_directory = Path.Combine(docker_shared_directory, "output");
            processed_img_directory = config.GetValue<String>("PRIVERIO_ProcessedImgDir", "/mnt/data/mission/processed_images");
            // The output directory is not created here; CleanupDockerDirectories deletes it whole
            // after each run.
            Directory.CreateDirectory(docker_shared_directory);
            Directory.CreateDirectory(docker_image_directory);
            Directory.CreateDirectory(processed_img_directory);
        }

        public string Id
        {
            get
            {
                // Id and Version together identify this definition to WorkflowCore when it is
                // registered and when instances are started.
                return "PRIVERIOWorkflow_Id";
            }
        }

        public int Version
        {
            get
            {
                return 1;
            }
        }

        public void Build(IWorkflowBuilder<PRIVERIOImage> builder)
        {
            // Both branches are defined before the main path so the Decide steps can reference
            // them. UploadImage gives ImageUpload the file, the position and a Name built from the
            // position's annotation name. TerminateWorkflow logs a message and ends the workflow.
            // The main path makes Terminate the default error handling, runs PRIVERIOProcessImage,
            // copies its four properties back to data, and then branches on Exit before Upload.
            // The upload branch reads data.Position, which the step has already filled from EXIF
            // when it was absent.
            log.Debug("Constructing broker, processor, ");

            /* Steps */

            /* Finish off by posting detection info + gps  */
            var UploadImage = builder
                .CreateBranch()
                .StartWith<ImageUpload>()
                    .Input(step => step.ImageFile, data => data.ImageFile)
                    .Input(step => step.Position, data => data.Position)
                    /* Build unique filename we expect from ML: mavlink id, photo number, date/time, lat, long. */
                    .Input(step => step.Name, data => data.Position.GetAnnotationName(data.AnnotationPrefix));



            /* Post Decision Action trigger if ML submission timed out */
            var TerminateWorkflow = builder
                .CreateBranch()
                    .StartWith<LogMessageStep>()
                    .Input(step => step.Message, data => "TerminateWorkflow")
                    .EndWorkflow();

            /* Process Image with ML */
            builder
            .UseDefaultErrorBehavior(WorkflowErrorHandling.Terminate)
                .StartWith<PRIVERIOProcessImage>()
                    .Input(step => step.ImageFile, data => data.ImageFile)
                    .Input(step => step.Position, data => data.Position)
                    /* Output sets the first value, and represents a file ML might have created
                     * We'll change it if file exists in PRIVERIOProcessImage..*/
                    .Output(data => data.Upload, step => step.Upload)
                    .Output(data => data.Exit, step => step.Exit)
                    .Output(data => data.ImageFile, step => step.ImageFile)
                    .Output(data => data.Position, step => step.Position)
                    .OnError(WorkflowErrorHandling.Terminate, TimeSpan.FromMinutes(1))
                .Decide(data => (data.Exit == true))
                    /* If we fail validation (via PRIVERIOProcessImage setting (step.Exit=true) or 
                     * lower mavnet layers are unable to register proper validation response
                     * then terminate the workflow.  Image upload will happen after async response 
                     * from lower levels.  */
                    .Branch(true, TerminateWorkflow) 
                .Decide((data) => (data.Upload == true))
                    .Branch(true, UploadImage);
        }


        public static bool IsDockerRunning()
        {
            return true;
        }

        public static void CleanupDockerDirectories()
        {
            Logger log = LogManager.GetCurrentClassLogger();

            // This runs from PRIVERIOProcessImage's finally block, so it logs instead of throwing;
            // an exception here would replace the one Run is rethrowing.
            try
            {
                string output2 = Path.Combine(docker_shared_directory, "output2");

                // The image directory is emptied but kept, while output and output2 are removed
                // whole, each delete ignoring its own errors so one failure does not stop the
                // other.
                Utils.ClearFolder(docker_image_directory);

                DirectoryInfo di = new DirectoryInfo(docker_output_directory);
                OperatingSystem.IgnoreErrors(() => di.Delete(true));
                di = new DirectoryInfo(output2);
                OperatingSystem.IgnoreErrors(() => di.Delete(true));

            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in CleanupDockerDirectories. {1}", e.GetType(), e.Message);

            }
        }
    }
}
