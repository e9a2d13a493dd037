/*
 * Sends one image and its position to the server's PutFile endpoint as a multipart form, along
 * with fields that describe an annotation on the server. Run checks its inputs and the file, then
 * calls UploadImage, and sets Exit when the upload fails. UploadImage builds the form from step
 * inputs and values in the application config, posts it while holding a lock shared by all
 * instances, and counts the upload as done only when the JSON reply's Status is "OK". Failures
 * become a false result, except that a missing file throws.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.Security.Cryptography;
using GroupDocs.Metadata.Formats.Image;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace melneMex
{
    public class ImageUpload : StepBody
    {
        /// <summary>
        /// Static, so all ImageUpload instances share it, and at most one upload runs at a time in
        /// the process.
        /// </summary>
        private static System.Object UploadImage_padlock = new();
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        public Color AnnotationColor { get; set; } = System.Drawing.Color.White;
        public bool CreateAnnotation { get; set; } = true;
        public string Name { get; set; }
        public string ImageFile { get; set; }
        public mavnetPosition Position { get; set; }
        /// <summary>
        /// Set only when inputs are missing or the upload fails; Run returns Next in both cases.
        /// </summary>
        public bool Exit { get; set; }
        public bool GlobalVisibility { get; set; }
        public string Mission { get; set; }
        public string Notes { get; set; }

        public override ExecutionResult Run(IStepExecutionContext context)
        {
            // Null inputs are not an error: the step logs them, marks Exit and lets the workflow
            // move on.
            if ((ImageFile == null) || (Position == null))
            {
                log.Warn("Arguments are Null in ImageUpload.");
                Exit = true;
                return ExecutionResult.Next();
            }

            log.Info("ImageUpload Running on {0} at {1}", ImageFile, Position.ToString());
            FileInfo fi = new FileInfo(ImageFile);
            if (!fi.Exists)
            {
                // A missing file throws instead of setting Exit, so the exception reaches the
                // workflow engine.
                throw new FileNotFoundException(string.Format("ImageUpload Failed to locate: {0}", ImageFile));
            }

            if (UploadImage())
            {
                return ExecutionResult.Next();
            }

            log.Warn("Failed to upload {0}", ImageFile);
            Exit = true;
            return ExecutionResult.Next();
        }
        /// <summary>
        /// Upload Image
        /// </summary>
        public Boolean UploadImage()
        {
            HttpResponseMessage response = null;
            String result = "";
            dynamic resultObject;

            log.Debug("UploadImage() filename:{0} position:{1}", ImageFile, Position.ToString());

            // The check is repeated because UploadImage is public and can be called without going
            // through Run.
            FileInfo fi = new FileInfo(ImageFile);
            if (!fi.Exists)
            {
                throw new FileNotFoundException(string.Format("ImageUpload Failed to locate: {0}", ImageFile));
            }

            // This step is fragile, is that a broken picture, should we wait for it to load even?
            // If we get this far it SHOULD not be null
            try
            {
                // Opening and closing the file checks that it can be read. A not-found error is
                // rethrown; any other error is only logged, and the upload still goes ahead.
                using (var fs = fi.OpenRead())
                {
                    var fileLength = fs.Length; // Should work if file is acessable
                }
            }
            catch (FileNotFoundException)
            {
                log.Error("UploadImage tried to process a file that did not exist:{0}", fi.FullName);
                throw;
            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in UploadImage. {1}", e.GetType(), e.Message);
            }

            lock (UploadImage_padlock)

            {
                    // The endpoint is the configured server address with "/api/PutFile" appended.
                    string address = mavnetConfig.GetInstance().appConfig["SERVER_ADDRESS"] + "/api/PutFile";

                    // The form uses a fixed boundary string.
                    using (var formData = new MultipartFormDataContent("7MA4YWxkTrZu0gW"))
                    {
                        formData.Headers.ContentType.MediaType = "multipart/form-data";

                        // Add data
                        formData.Add(new StreamContent(System.IO.File.OpenRead(fi.FullName)), "Filename", fi.Name);
                        formData.Add(new StringContent(mavnetConfig.GetInstance().appConfig["SERIAL_NUMBER"]), "SerialNumber");
                        formData.Add(new StringContent(mavnetConfig.GetInstance().appConfig["CallSign"]), "Origin");
                        formData.Add(new StringContent(Position.lat.ToString()), "Lat");
                        formData.Add(new StringContent(Position.lon.ToString()), "Lon");
                        formData.Add(new StringContent(Position.alt.ToString()), "Alt");
                        formData.Add(new StringContent("2"), "OriginType");
                        if (!string.IsNullOrEmpty(this.Mission))
                        {
                            formData.Add(new StringContent(this.Mission), "Mission");
                        }
                        // The time is sent in the round-trip "O" format, which includes the local
                        // offset.
                        formData.Add(new StringContent(Position.UTCTime.ToLocalTime().ToString("O")), "DateTime");


                        // Booleans are sent lowercase, as "true" or "false".
                        formData.Add(new StringContent(CreateAnnotation.ToString().ToLower()), "CreateAnnotation");
                        if (!string.IsNullOrEmpty(Notes))
                        {
                            formData.Add(new StringContent(Notes), "Notes");

                        }
                        if (!string.IsNullOrEmpty(Name))
                        {
                            formData.Add(new StringContent(Name), "AnnotationName");
                        }
                        // The color is sent as RGB hex with a fixed "FF" alpha at the end. For
                        // example, White gives "FFFFFFFF" and pure red gives "FF0000FF".
                        formData.Add(new StringContent(AnnotationColor.R.ToString("X2") + AnnotationColor.G.ToString("X2") + AnnotationColor.B.ToString("X2") + "FF"), "AnnotationColor");
                        formData.Add(new StringContent(mavnetConfig.GetInstance().appConfig["CommGroup"]), "AnnotationCommGroup");
                        formData.Add(new StringContent(GlobalVisibility ? "Global" : "Local"), "AnnotationVisibility");


                        using (HttpClient httpClient = new HttpClient())
                        {
                            // Each upload authenticates with the device token from config as a
                            // bearer token.
                            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + mavnetConfig.GetInstance().appConfig["DEVICE_TOKEN"]);
                            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("multipart/form-data"));
                            httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue();
                            httpClient.DefaultRequestHeaders.CacheControl.NoCache = true;
                            try
                            {
                                // Blocking on Result wraps errors from the send, such as the
                                // server being unreachable, in an AggregateException, which the
                                // handler below turns into false.
                                response = httpClient.PostAsync(address, formData)?.Result;
                                if (response != null)
                                {
                                    // A non-success status throws HttpRequestException, and the
                                    // general handler turns it into false.
                                    response.EnsureSuccessStatusCode();
                                }
                                Task<String> t = response.Content.ReadAsStringAsync();
                                t.Wait();
                                result = t.Result; //Naughty!
                                log.Info(result);
                            }
                            catch (System.AggregateException e) // Service possibly down, or 5xx status code.
                            {
                                log.Warn("AggregateException in PostAsyncReturnData() for Path:\"{0}\" Message:\"{1}\"", address, e.Message);
                                return false;
                            }
                            catch (Exception e)
                            {
                                log.Error(" Unhandled {0}. {1}", e.GetType(), e.Message);
                                return false;
                            }
                        }
                    }

                    try
                    {
                        // The reply must be a flat JSON object whose values are strings. Malformed
                        // JSON or a missing "Status" key throws and gives false; any status other
                        // than "OK" also gives false.
                        resultObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                        if (resultObject["Status"].Equals("OK"))
                        {
                            return true;
                        }

                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(" Unhandled {0}. {1}", e.GetType(), e.Message);
                        return false;
                    }
            }
        }
    }
}
