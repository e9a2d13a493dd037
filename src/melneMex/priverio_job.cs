using Microsoft.EntityFrameworkCore;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Threading;
namespace melneMex
{
    /// <summary>
    /// image_file is an alternate key, so two jobs with the same file name cannot both be saved.
    /// </summary>
    [Table("PRIVERIOJobs")]
    public class PRIVERIOJob
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int PRIVERIOJobId { get; private set; }

        public DateTime Created { get; private set; }

        //File information, file name is alway the same, but we need to know if the session ID has changed
        [Required]
        [MaxLength(128)]
        public string image_file { get; set; } // 18 sessionid, 15 telemetry sequence number, 3dig number of images = 36 chars plus .jpg, add ~30chars for bytes?

        public bool isImageTagged { get; set; } //are all images tagged properly (ie do we need to reprocess?)
        public bool isImageProcesed { get; set; }
        public bool isImageUploaded { get; set; }  // are all images uploaded

        /// <summary>
        /// Not persisted, so jobs loaded from the database always have location null.
        /// </summary>
        [NotMapped]
        public mavnetPosition? location { get; set; }
    }

    /// <summary>
    /// One shared context for the whole process. Dequeue serializes on _dblock because a DbContext
    /// is not meant for concurrent use.
    /// </summary>
    public class PRIVERIOJobQueue : DbContext
    {
        static PRIVERIOJobQueue? _instance = null;
        static readonly Object _padlock = new();

        /// <summary>
        /// A relative path, so the file lands in the process's working directory.
        /// </summary>
        static string _dbname = "./PRIVERIOJobQueue.db";

        public DbSet<PRIVERIOJob>? PRIVERIOJobs { get; set; }

        public string DbPath { get; private set; }


        Logger log = LogManager.GetCurrentClassLogger();

        private ReaderWriterLockSlim _dblock = new ReaderWriterLockSlim();

        private PRIVERIOJobQueue()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            DbPath = _dbname;

            // EnsureCreated builds the schema only when the database does not exist yet; it does
            // not alter an existing file.
            Database.EnsureCreated();
        }
        public static PRIVERIOJobQueue GetInstance()
        {
            lock (_padlock)
            {
                _instance ??= new PRIVERIOJobQueue();
            }
            return _instance;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
          => options.UseSqlite($"Data Source={DbPath}");


        /// <summary>
        /// Creates a database of jobs that PRIVERIO camera will add to
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var MavnetJob = modelBuilder.Entity<PRIVERIOJob>();
            // The alternate key makes image_file unique and required at the database level.
            MavnetJob.HasAlternateKey(c => c.image_file);  //good for now

            //sets auto increment IDs
            MavnetJob.Property(b => b.PRIVERIOJobId)
                .IsRequired()
                .ValueGeneratedOnAdd();

            //if a file was added without filting in isImageTagged, it was probably from ATAK
            MavnetJob.Property(b => b.isImageTagged)
                .HasDefaultValue(false);

            MavnetJob.Property<DateTime>(b => b.Created)
                 .HasDefaultValueSql("datetime('now','utc')");

        }

        public void SubmitImage(FileInfo img, mavnetPosition tag)
        {

            _dblock.EnterReadLock();
            try
            {
            }
            finally
            {
                _dblock.ExitReadLock();
            }
        }

        public PRIVERIOJob? Dequeue()
        {
            _dblock.EnterWriteLock();
            try
            {
                // On an empty table First throws InvalidOperationException, which the catch below
                // turns into a null return.
                var job = PRIVERIOJobs.First();
                PRIVERIOJobs.Remove(job);
                // The removal is saved while the write lock is held, so two callers cannot take
                // the same row through this instance.
                SaveChanges();
                return job;

            }
            catch (Exception e)
            {
                // Any other exception propagates; the finally block still releases the lock.
                if (e is ArgumentNullException or InvalidOperationException)
                {
                    return null;
                }
                throw;
            }
            finally
            {
                _dblock.ExitWriteLock();
            }
        }

    }
}
