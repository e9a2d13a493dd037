/*
 * Provides an Entity Framework Core context over a SQLite file and uses its AnnotationRecords
 * table as a persistent upload queue. mavnetAnnotation.UploadAnnotation adds rows to it. A
 * one-shot timer fires two seconds after each run, takes the most recently created row and uploads
 * it by web or satellite according to mavnetCommMgr's current mode. The row is deleted only when
 * the upload reports success. The static _padlock serializes creating the instance, shutting it
 * down, clearing the table and each upload step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Net.Http.Headers;
using System.Timers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace melneMex
{
    public class mavnetAnnotationManager : DbContext
    {
        private static mavnetAnnotationManager _instance = null;
        /// <summary>
        /// Guards the singleton and is also held around ClearDatabase and each timer upload, so
        /// these never overlap.
        /// </summary>
        private static readonly object _padlock = new object();

        public System.Timers.Timer annotationTimer;

        // TABLES
        public DbSet<AnnotationRecord> Records { get; set; }

        // properties
        public string DbPath { get; private set; }

        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// DbPath must be set before EnsureCreated, because that call configures the context
        /// through OnConfiguring, which reads DbPath. EnsureCreated creates the file and table when
        /// they are absent and does not apply migrations.
        /// </summary>
        private mavnetAnnotationManager()
        {
            // set the DB location
            this.DbPath = mavnetConfig.GetInstance().GetConfigString("AnnotationDbName", "AnnotationDb.db");
            log.Info("AnnotationDb storing database at {0}", DbPath);

            this.Database.EnsureCreated();

            /*
             * This is the upload thread for the annotations. It will check the queue and attempt
             * to upload them, and when able, it will empty the queue.
             */
            this.annotationTimer = new System.Timers.Timer();
            this.annotationTimer.Interval = 2000;
            this.annotationTimer.Elapsed += upload_annotation;
            this.annotationTimer.Enabled = true;
            // With AutoReset off, the timer fires once. upload_annotation restarts it in its
            // finally block, so the next run starts two seconds after the previous one ends and
            // runs never overlap.
            this.annotationTimer.AutoReset = false;
            this.annotationTimer.Start();
        }

            public static mavnetAnnotationManager GetInstance()
            {
                lock (_padlock)
                {

                    if (_instance == null)
                    {
                        // The constructor runs inside the lock, so the database is created and the
                        // timer started only once.
                        _instance = new mavnetAnnotationManager();
                    }
                }
                return _instance;
            }

            public static void Shutdown()
            {
                if (_instance != null)
                {
                    lock (_padlock)
                    {

                        // The timer is stopped and disposed before the context, and _instance is
                        // cleared so a later GetInstance builds a new context and timer.
                        _instance.annotationTimer.Stop();
                        _instance.annotationTimer.Dispose();
                        _instance.Dispose();
                        _instance = null;
                    }
                }

            }

            // These are expensive, use sparingly
            // interface methods

            // removes all records, this can be used to reset the database
            public void ClearDatabase()
            {
                lock (_padlock)
                {

                    // Enumerating Records loads every row into the context before the deletes are
                    // saved.
                    Records.RemoveRange(Records); // remove all records
                    SaveChanges();
                }
            }

            protected override void OnConfiguring(DbContextOptionsBuilder options)
                => options.UseSqlite($"Data Source={DbPath}");

            protected override void OnModelCreating(ModelBuilder modelBuilder)
            {
                var annotationEntity = modelBuilder.Entity<AnnotationRecord>();
                annotationEntity.Property(b => b.Id).IsRequired().ValueGeneratedOnAdd();
                // Created is never set in code, so it keeps its CLR default on insert. EF then
                // omits the column and reads back the UTC time that SQLite generated.
                annotationEntity.Property(b => b.Created).HasDefaultValueSql("datetime('now','utc')"); // gotta store the timestamp in utc time
            }


            /// <summary>
            /// Timer callback: uploads the newest queued annotation over the current interface
            /// and removes it from the database queue when the upload succeeds.
            /// </summary>
            private void upload_annotation(Object? sender, ElapsedEventArgs e)
            {
                AnnotationRecord? anno = null;
                bool successfulUpload = false;
                // This prevents any preemption from happening while we are uploading
                lock (_padlock)
                {
                    try
                    {

                        // An empty queue returns early, but the finally block still restarts the
                        // timer.
                        if (!Records.Any())
                        {
                            return;
                        }

                        var currentMode = mavnetCommMgr.GetInstance().CurrentCOMMMode;

                        // In LOS mode nothing is uploaded, and the record waits for a later tick.
                        if (currentMode == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.LOS)
                        {
                            return;
                        }

                        // Newest first, so the queue drains last-in first-out. SQLite's datetime
                        // has one-second resolution, so rows created in the same second have no
                        // defined order among them.
                        anno = Records.OrderByDescending(oData => oData.Created).First();
                        Dictionary<String, String> annotation = new Dictionary<String, String>();

                        annotation = JsonConvert.DeserializeObject<Dictionary<String, String>>(anno.AnnotationAttributes);
                        // JSON text "null" deserializes to null; the upload is skipped and the
                        // record stays queued.
                        if (annotation != null)
                        {
                            // Only INTERNET mode uses the web upload; any other mode that reaches
                            // this point goes to UploadAnnotationSat.
                            if (currentMode == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET)
                            {
                                successfulUpload = mavnetAnnotation.UploadAnnotationWeb(annotation);
                            }
                            else
                            {
                                successfulUpload = mavnetAnnotation.UploadAnnotationSat(annotation);
                            }
                        }

                        // A failed upload leaves the row in place, and because it is still the
                        // newest it is tried again on the next tick.
                        if (successfulUpload)
                        {
                            Records.Remove(anno);
                            _instance.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Also catches exceptions rethrown by UploadAnnotationWeb, so a network
                        // error leaves the record queued.
                        log.Error("Ignoring {0} in upload_annotation. {1}", ex.GetType(), ex.Message);
                    }
                    finally
                    {
                        annotationTimer.Start();
                    }
                }

            } // method upload_annotation
        }
    }
