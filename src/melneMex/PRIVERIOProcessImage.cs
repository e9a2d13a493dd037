/*
 * Runs one image through the ML container and reports the result to the workflow through its
 * properties. Run checks that the file exists and has a position, reading it from EXIF when none
 * was passed in. It then copies the file into the shared image directory and calls RunML to exec
 * the detector in the container. Afterwards it moves any output image into the processed directory
 * and uploads any labels file with the position. Upload tells the workflow whether ImageFile
 * should be sent on, and Exit asks it to stop. The static lock serializes runs because every
 * instance uses the same container directories, which are cleared after each run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using GeoCoordinatePortable;
using NLog;
using System.Diagnostics;

/* Workflow Data: priverio.cs */
/* Workflow Steps*/

namespace melneMex
{
    public class PRIVERIOProcessImage : StepBody
    {
        private Logger log = LogManager.GetCurrentClassLogger();
        public String ImageFile { get; set; }
        public mavnetImagePosition Position { get; set; }
        /// <summary>
        /// Set true only when a file is ready for the upload branch: the ML-produced image on the
        /// main path, or the fixed file on Windows.
        /// </summary>
        public bool Upload { get; set; }
        /// <summary>
        /// Set true when the file is missing, has no readable position, or processing threw; the
        /// workflow's Decide on Exit then routes to its terminate branch.
        /// </summary>
        public bool Exit { get; set; }

        /// <summary>
        /// Static, so it is shared by all instances and concurrent workflows: only one run at a
        /// time may touch the shared image and output directories.
        /// </summary>
        private static readonly object PRIVERIOProcessImage_padlock = new object();

        public override ExecutionResult Run(IStepExecutionContext context)
        {
            // Position may still be null here; it is filled from EXIF further down.
            log.Info("Running on {0} at {1}", ImageFile, Position?.ToString());

            /* Ensure the file exists!  */
            var fileinfo = new FileInfo(ImageFile);
            // A missing file ends the step normally with Next rather than throwing, leaving Exit
            // to stop the workflow.
            if (!fileinfo.Exists)
            {
                log.Error("PRIVERIOProcessImage: File({0}) Not Found. Nothing to process",ImageFile);
                Upload = false;
                Exit = true;
                return ExecutionResult.Next();
            }

            /* OK, file exists, lets ready for handling docker setup */
            /*       These are the container (Asterix) Image Directories */
            var image_filename = Path.Combine(PRIVERIOWorkflow.docker_image_directory, fileinfo.Name);
            // The ML output image is expected under the output directory with the input's own
            // name, e.g. IMG_01.JPG stays IMG_01.JPG.
            var output_filename = Path.Combine(PRIVERIOWorkflow.docker_output_directory, fileinfo.Name);
            // The labels path uses the input's base name plus .txt under output/labels of the
            // shared directory, e.g. IMG_01.JPG gives output/labels/IMG_01.txt.
            var ouptut_labels = Path.Combine(PRIVERIOWorkflow.docker_shared_directory,
                          "output/labels", Path.GetFileNameWithoutExtension(fileinfo.Name) + ".txt");

            // The processed copy also keeps the input name, so a later image with the same name
            // replaces it because Move below passes overwrite true.
            var processed_filename = Path.Combine(PRIVERIOWorkflow.processed_img_directory, fileinfo.Name);

            /* Trigger an early exit if file is NOT PRIVERIO geo-enabled */
            if (Position == null)
            {
                ReadImageExif reader = new ReadImageExif();
                mavnetImagePosition position;
                // On success the EXIF position replaces the null one and flows back to the
                // workflow through the Position output.
                if (reader.ReadGeoTag(ImageFile, out position))
                {
                    Position = position;
                } else
                {
                    log.Warn("PRIVERIOProcessImage failed to read EXIF / position from image {0}", ImageFile);
                    log.Warn("Skipping ML and Img Upload, could not load geo position");
                    Upload = false;
                    Exit = true;
                    return ExecutionResult.Next();
                }
            }
            
            // On Windows the container is not run: the image is counted, Upload is set, and
            // ImageFile is replaced by a fixed path that the upload branch then receives.
            if(OperatingSystem.IsWindows())
            {
                /* Temporary workaround for starting on Windows. */
                if (SensorManager.GetInstance().GetSensorByType(SensorType.PRIVERIO) is PRIVERIOSensor sensor)
                {
                    sensor.ImagesProcessed++;
                }
                log.Warn("Skipping ML and uploading a fixed image  on Windows Platform");
                Upload = true;
                Exit = false;
                /* Workaround: Hardcode File to this one */
                ImageFile = "C:\\Users\\Administrator\\Documents\\Projects\\PRIVERIO\\9_8_21_Louisiana_Ida_Collect\\Flight 1\\P9802533.JPG";
                return ExecutionResult.Next();
            }

           /* Dump File into ML directory for processing. */
           lock(PRIVERIOProcessImage_padlock) 
           {
                // Upload and Exit are reset inside the lock so the flags reflect only this pass,
                // whatever the properties held before.
                try
                {
                    Upload = false;
                    Exit = false;

                    // Overwrite is on so a leftover file of the same name in the image directory
                    // does not make CopyTo throw.
                    fileinfo.CopyTo(image_filename, true);

                    // The counter is increased before ML runs, so an image counts as processed
                    // even when ML fails.
                    if (SensorManager.GetInstance().GetSensorByType(SensorType.PRIVERIO) is PRIVERIOSensor sensor)
                    {
                        sensor.ImagesProcessed++;
                    }

                    bool success = RunML();
                    log.Debug("ML returned {0}",success.ToString());

                    /* See if ML created a new file */
                    if (success == true)
                    {
                        log.Info("Looking for Processed file at {0}", output_filename);
                        if (File.Exists(output_filename))
                        {
                            log.Debug("ML created image: {0}", output_filename);
                            // ImageFile then points at the processed copy, which the workflow maps
                            // back to data.ImageFile for the upload branch.
                            File.Move(output_filename, processed_filename, true);
                            Upload = true;
                            log.Debug("Going to Upload ML Created file from {0}", processed_filename);
                            ImageFile = processed_filename;
                        }
                        else
                        {
                            log.Warn("Processed image file not found.");
                        }

                        // The labels upload depends only on the labels file existing, not on
                        // whether an output image was found.
                        if (File.Exists(ouptut_labels))
                        {
						    log.Debug("ML created labels file: {0}. Starting to upload results...",ouptut_labels);
                            new PRIVERIO_Results(new FileInfo(ouptut_labels)).UploadResults(Position);
                        } else
                        {
						    log.Debug("ML did NOT CREATE labels file: {0}",ouptut_labels);
                        }
                    }
                    else
                    {
                        log.Warn("PRIVERIO Sensor/Payload did not run. ML returned FALSE");
                    }
                    // Returning from inside try still runs the finally cleanup before the lock is
                    // released.
                    return ExecutionResult.Next();
                }
                catch (Exception e)
                {
                    // Exit is set before rethrowing so the output reflects the failure, and the
                    // finally still clears the container directories.
                    log.Error("Ignoring Unhandled {0} in PRIVERIOProcessImage. {1}", e.GetType(), e.Message);
                    Exit = true;
                    throw;
                } finally {
                    /* Clean out /mnt/container working directories here after ML is done */
                    PRIVERIOWorkflow.CleanupDockerDirectories();
                }
           }
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// Return <c>true</c> if RunML ran without error and had success status, <c>false</c> otherwise
        /// </returns>
        private bool RunML()
        {
            // Runs the detector synchronously inside the container through nvidia-docker exec; the
            // result is true only for exit code 0, and any exception, such as a missing
            // executable, is logged and turned into false.
            log.Debug("RunML() filename:{0}", ImageFile);

            try
            {
                ProcessStartInfo start = new ProcessStartInfo();
				start.FileName = "/usr/bin/nvidia-docker";
				start.UseShellExecute = false;
                start.CreateNoWindow = false;
				start.WindowStyle = ProcessWindowStyle.Hidden;
				start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;

                // Each argument is added separately through ArgumentList, so it is passed as-is
                // with no shell quoting; the detector reads the shared images folder and writes a
                // run named output under the shared project folder.
                start.ArgumentList.Add("exec");
                start.ArgumentList.Add("--workdir");
                start.ArgumentList.Add("/uas-utility-pole/yolov3");
                /* Container Name */
                start.ArgumentList.Add("PRIVERIO");
                /* Python + PRIVERIO validation start */
                start.ArgumentList.Add("python3");
                start.ArgumentList.Add("/uas-utility-pole/yolov3/detect.py");
                start.ArgumentList.Add("--weights");
                start.ArgumentList.Add("/uas-utility-pole/yolov3/best.pt");
                start.ArgumentList.Add("--img-size");
                start.ArgumentList.Add("2048");
                start.ArgumentList.Add("--source");
                start.ArgumentList.Add("/mnt/shared/images");
                start.ArgumentList.Add("--project");
                start.ArgumentList.Add("/mnt/shared");
                start.ArgumentList.Add("--device");
                start.ArgumentList.Add("0");
                start.ArgumentList.Add("--name");
                start.ArgumentList.Add("output");
                start.ArgumentList.Add("--save-txt");
                start.ArgumentList.Add("--save-conf");

                log.Debug("RunML Cmd:" + start.FileName + " " + String.Join(' ', start.ArgumentList));

                /* Launch it */
                bool error = false;
                using (Process process = Process.Start(start))
                {
                    // Handlers are attached before the async reads start, and both redirected
                    // streams are read asynchronously so the child cannot block on a full pipe
                    // while WaitForExit waits with no timeout.
                    process.ErrorDataReceived += new DataReceivedEventHandler((sender, args) => { log.Error("Docker StdErr: {0}", args.Data); });
                    process.OutputDataReceived += new DataReceivedEventHandler((sender, args) => { log.Info("Docker Output: {0}", args.Data); });
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    error = process.ExitCode != 0;
                }
                if (error == true)
                {
                    return (false);
                }
                return (true);
            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in RunML. {1}", e.GetType(), e.Message);
                return false;
            }
        }
    }
}
