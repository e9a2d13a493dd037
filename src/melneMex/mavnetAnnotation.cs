/*
 * Holds one annotation as a dictionary of string attributes and offers typed properties that read
 * and write entries in it. UploadAnnotation serializes that dictionary into an AnnotationRecord
 * and saves it through the mavnetAnnotationManager singleton, which acts as an on-disk queue. That
 * manager's timer later hands each queued dictionary back to UploadAnnotationWeb or
 * UploadAnnotationSat, chosen by the current comm mode. The infrastructure subclass adds
 * Confidence, Damage and InfrastructureType keys on top of the base keys.
 */
using NLog;
using static MavnetCore.Mavlink.MAVLink;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Text;
using System.Timers;

namespace melneMex
{
    public class mavnetAnnotation
    {
        /// <summary>
        /// Per-instance logger; the static upload methods cannot use it, so they create their own
        /// local logger.
        /// </summary>
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so one lock is shared by every instance and by both static upload methods, and
        /// only one upload request runs at a time. It is separate from the manager's _padlock,
        /// which the manager's timer callback already holds when it calls these methods.
        /// </summary>
        private static Object UploadAnnotation_padlock = new Object();
        /// <summary>
        /// Map of the attribute name to the attribute value
        /// As of 8/12/2024 This is the full list of Key possibilities:
        /// Annotations
        /// ANNOTATION_TYPE = ANNOTATION_TYPE_PARENT = ANNOTATION, {Type, CommGroup, Visibility, Name, Description, Color, Lon, Lat}
        /// ANNOTATION_TYPE[ANNOTATION ] = ANNOTATION_TYPE.ANNOTATION_TYPE_CHILD, {Type, CommGroup, Visibility, Name, Description}
        /// 
        /// ANNOTATION_HURT = ANNOTATION_TYPE.ANNOTATION_TYPE_CHILD, { Confidence, Injury } // Lon & Lat
        /// ANNOTATION_TYPES = ANNOTATION_TYPE.ANNOTATION_TYPE_CHILD, { TargetType } // Lon & Lat
        /// ANNOTATION_INFRASTRUCTURE = ANNOTATION_TYPE.ANNOTATION_TYPE_CHILD, { Confidence, Damage, InfrastructureType, VehicleType } // Lon & Lat
        /// ANNOTATION_PERIMETER = ANNOTATION_TYPE.ANNOTATION_TYPE_CHILD, { Source } // keys are Lon01, Lon02, Lon03, ..., Lat01, Lat02, ...
        ///          
        /// Global and local: string Visibility "Global" = global, "Local"=not global
        /// The type of annotation (this can vary based on the next set of key/values)
        /// uint Type = ANNOTATION_TYPE 
        /// 
        /// </summary>
        public Dictionary<string, string> annotationAttributes = new Dictionary<string, string>();
        /// <summary>
        /// Seeds Type, CommGroup, Visibility and Color, so a serialized annotation carries these
        /// keys even if no property is ever set. CommGroup is copied from the configuration once,
        /// at construction.
        /// </summary>
        public mavnetAnnotation()
        {
            // Type is stored as the decimal string of the enum's byte value, the same form the
            // Type setter writes.
            annotationAttributes["Type"] = ((Byte)ANNOTATION_TYPE.ANNOTATION).ToString(); // default type is just an annotation
            annotationAttributes["CommGroup"] = mavnetConfig.GetInstance().appConfig["CommGroup"];
            annotationAttributes["Visibility"] = "Local"; //local -- by default
            annotationAttributes["Color"] = "FFFFFF";
        }

        public string Name
        {
            // Returns null when the key is absent, so callers cannot tell a missing name from one
            // that was set to null.
            get { return annotationAttributes.ContainsKey("Name") ? annotationAttributes["Name"] : null; }
            set { if (annotationAttributes.ContainsKey("Name")) { annotationAttributes["Name"] = value; } else { annotationAttributes.Add("Name", value); } }
        }
        /// <summary>
        /// Stored as string representation of RGB Hex color code
        /// </summary>
        public string Color
        {
            get { return annotationAttributes.ContainsKey("Color") ? annotationAttributes["Color"] : null; }
            set { if (annotationAttributes.ContainsKey("Color")) { annotationAttributes["Color"] = value; } else { annotationAttributes.Add("Color", value); } }
        }
        /// <summary>
        /// True only when Visibility is exactly "Global". The comparison is ordinal and
        /// case-sensitive, so "global", "Local" or a missing key all read as false.
        /// </summary>
        public bool IsGlobal
        {
            get {
                if (annotationAttributes.ContainsKey("Visibility"))
                {
                    if (annotationAttributes["Visibility"].Equals("Global"))
                        return true;
                    else
                        return false;
                }
                else
                    return false; 
            }
            set
            {
                // The setter only ever writes "Global" or "Local".
                if (annotationAttributes.ContainsKey("Visibility"))
                    annotationAttributes["Visibility"] = value ? "Global" : "Local";
                else
                    annotationAttributes.Add("Visibility", value ? "Global" : "Local");
            }
        }
        public ANNOTATION_TYPE? Type
        {
            get
            {
                ANNOTATION_TYPE? ret = null; if (annotationAttributes.ContainsKey("Type")) { var dummy = annotationAttributes["Type"]; } return ret;
            }
            set
            {
                // The nullable value is cast to byte, so assigning null throws
                // InvalidOperationException instead of removing the key.
                if (annotationAttributes.ContainsKey("Type")) { annotationAttributes["Type"] = ((byte)value).ToString(); } else { annotationAttributes.Add("Type", ((byte)value).ToString()); }
            }
        }
        /// <summary>
        /// Initializes Longitude & Latitude
        /// </summary>
        public mavnetPosition Position
        {
            get
            {
                // A new mavnetPosition is built on every read, so changing the returned object
                // does not change the stored attributes; assign it back through the setter.
                // Double.Parse uses the current culture and throws FormatException on text it
                // cannot parse.
                mavnetPosition p = new mavnetPosition();
                if (annotationAttributes.ContainsKey("Lon"))
                {
                    p.Longitude = Double.Parse(annotationAttributes["Lon"]);
                }
                if (annotationAttributes.ContainsKey("Lat"))
                {
                    p.Latitude = Double.Parse(annotationAttributes["Lat"]);
                }
                return p;
            }
            set
            {
                // Coordinates are stored with double.ToString() in the current culture, which is
                // the same culture the getter parses with.
                if (annotationAttributes.ContainsKey("Lon"))
                {
                    annotationAttributes["Lon"] = value.Longitude.ToString();
                }
                else
                {
                    annotationAttributes.Add("Lon", value.Longitude.ToString());
                }
                if (annotationAttributes.ContainsKey("Lat"))
                {
                    annotationAttributes["Lat"] = value.Latitude.ToString();
                }
                else
                {
                    annotationAttributes.Add("Lat", value.Latitude.ToString());
                }
            }
        }

        public override string ToString()
        {
            return String.Format("Annotation Type:{0} Name:{1}", this.Type, this.Name);
        }


        /// <summary>
        /// For now, just pushes it into a DB
        /// </summary>
        public virtual bool UploadAnnotation()
        {
            try
            {
                // Nothing is uploaded here. The annotation is only queued in the local database,
                // and the manager's timer uploads it later.
                log.Info("Enqueuing Annotation: {0}", this.ToString());
                // The first call creates the manager, which creates the database and starts its
                // upload timer.
                mavnetAnnotationManager mAM = mavnetAnnotationManager.GetInstance();
                AnnotationRecord record = new AnnotationRecord();
                // Takes a JSON snapshot of the attributes as they are now, so later edits to this
                // annotation do not change the queued record.
                record.load(this);
                mAM.Records.Add(record);
                // Returns true only when SaveChanges reports at least one written row. Any
                // exception is logged and turned into false.
                if (mAM.SaveChanges() > 0)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in UploadAnnotation. {1}", ex.GetType(), ex.Message);
            }
            return false;
        }


        // *************STATIC FUNCTIONS*************
        /// <summary>
        /// Expects a set of key/value pairs, used to construct the JSON for upload_annotation
        /// </summary>
        /// <param name="annotation"></param>

        public static bool UploadAnnotationWeb(Dictionary<String, String> annotation)
        {

            NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

            lock (UploadAnnotation_padlock)
            {

                try
                {
                    // The request uses a relative path, so it is resolved against the shared
                    // client's base address.
                    var webClient = Mavnet.GetInstance().webclient;
                    // The body is a flat JSON object of string keys and string values, the same
                    // shape the manager deserializes from the stored record.
                    var jsonPayload = JsonConvert.SerializeObject(annotation, Newtonsoft.Json.Formatting.Indented);
                    HttpRequestMessage reqMessage = new HttpRequestMessage(HttpMethod.Post, "/api/PutAnnotation");
                    reqMessage.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                    // .Result blocks the calling timer thread until the whole response body has
                    // been read. A send failure does not reach the inner catch; it goes to the
                    // outer catch, which logs it and rethrows.
                    using (var response = webClient.SendAsync(reqMessage, HttpCompletionOption.ResponseContentRead).Result)
                    {

                        try
                        {
                            // A non-success status throws here, and the inner catch turns it into
                            // a false result.
                            response.EnsureSuccessStatusCode();
                            using (HttpContent content = response.Content)
                            {
                                // The reply must be a JSON object with string values. A missing
                                // "Status" key throws KeyNotFoundException, which is logged and
                                // treated as failure. Only an exact "OK" counts as success.
                                Dictionary<string, string> reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(content.ReadAsStringAsync().Result);
                                if (reply["Status"].Equals("OK"))
                                {
                                    return true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Ignoring {0} in UploadAnnotation response. {1}", ex.GetType(), ex.Message);
                        }
                    }
                    // Reached only after the inner catch has logged a failed or malformed
                    // response.
                    return false;

                }
                catch (Exception ex)
                {
                    log.Error("Re-Throwing Unhandled {0} in UploadAnnotationWeb. {1}", ex.GetType(), ex.Message);
                    // A bare throw keeps the original stack trace, and the manager's
                    // upload_annotation catches the exception and keeps the record queued.
                    throw;
                }
            }

        }

        public static bool UploadAnnotationSat(Dictionary<String, String> annotation)
        {
            NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

            lock (UploadAnnotation_padlock)
            {
                try
                {
                    return false;
                }
                catch (Exception ex)
                {
                    log.Error("Re-Throwing Unhandled {0} in UploadAnnotationSat. {1}", ex.GetType(), ex.Message);
                    throw;
                }
            }
        }
    }

    public class mavnetInfrastructureAnnotation : mavnetAnnotation
    {
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The base constructor runs first and adds the default keys. This constructor then
        /// overwrites Type and adds Lon and Lat from pos. Setting Damage and Confidence here means
        /// both keys exist, so their getters return -1 only if a key is later removed from the
        /// dictionary.
        /// </summary>
        public mavnetInfrastructureAnnotation(mavnetPosition pos)
        {
            this.Type = ANNOTATION_TYPE.ANNOTATION_INFRASTRUCTURE;
            this.InfrastructureType = INFRASTRUCTURE_TYPES.UNKNOWN;
            this.Position = pos;
            
            //defaults
            this.Damage = 100;
            this.Confidence = 0;
        }

        public override string ToString()
        {
            return String.Format("Annotation Type:{0} Name:{1} InfrastructureType:{2}", this.Type, this.Name, this.InfrastructureType);
        }

        /// <summary>
        /// value of -1 signifies it is not set
        /// </summary>
        public int Confidence
        {
            // Int32.Parse throws FormatException if the stored text is not an integer.
            get { return annotationAttributes.ContainsKey("Confidence") ? Int32.Parse(annotationAttributes["Confidence"]) : -1; }
            set { if (annotationAttributes.ContainsKey("Confidence")) { annotationAttributes["Confidence"] = value.ToString(); } else { annotationAttributes.Add("Confidence", value.ToString()); } }
        }
        /// <summary>
        /// value of -1 signifies it is not set.
        /// Damage is a 0 - 100 scale of Destruction.
        /// </summary>
        public int Damage
        {
            get { return annotationAttributes.ContainsKey("Damage") ? Int32.Parse(annotationAttributes["Damage"]) : -1; }
            // Values are not clamped, so numbers outside 0-100 are stored as given.
            set { if (annotationAttributes.ContainsKey("Damage")) { annotationAttributes["Damage"] = value.ToString(); } else { annotationAttributes.Add("Damage", value.ToString()); } }
        }
        public INFRASTRUCTURE_TYPES InfrastructureType
        {
            get { if (annotationAttributes.ContainsKey("InfrastructureType")) { var dummy = annotationAttributes["InfrastructureType"]; } return INFRASTRUCTURE_TYPES.UNKNOWN; }
            // Stores the enum's integer value as a decimal string.
            set { if (annotationAttributes.ContainsKey("InfrastructureType")) { annotationAttributes["InfrastructureType"] = ((int)value).ToString(); } else { annotationAttributes.Add("InfrastructureType", ((int)value).ToString()); } }
        }
    }
}
