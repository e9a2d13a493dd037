// Replaces the WorkflowCore.Persistence.Sqlite package (not served): an IPersistenceProvider for WorkflowCore on the
// served EF Core SQLite, so workflows outlive the process. A workflow instance (with its execution pointers and data),
// an event and a subscription are each kept as one JSON row (Newtonsoft, with type names) beside the columns the
// runtime queries on. Times in query columns are UTC ticks. Scheduled commands are not supported (the runtime polls).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using WorkflowCore.Persistence.Sqlite;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WorkflowSqliteExtensions
    {
        /// <summary>Keep workflows in the SQLite database of connectionString (e.g. "Data Source=workflows.db").</summary>
        public static WorkflowOptions UseSqlite(this WorkflowOptions options, string connectionString, bool canCreateDB)
        {
            options.UsePersistence(sp => new SqlitePersistenceProvider(connectionString, canCreateDB));
            return options;
        }
    }
}

namespace WorkflowCore.Persistence.Sqlite
{
    public class WorkflowRow
    {
        public string Id { get; set; }
        public string WorkflowDefinitionId { get; set; }
        public int Status { get; set; }
        public long? NextExecution { get; set; }
        public long CreateTime { get; set; }
        public string Json { get; set; }
    }

    public class EventRow
    {
        public string Id { get; set; }
        public string EventName { get; set; }
        public string EventKey { get; set; }
        public long EventTime { get; set; }
        public bool IsProcessed { get; set; }
        public string Json { get; set; }
    }

    public class SubscriptionRow
    {
        public string Id { get; set; }
        public string EventName { get; set; }
        public string EventKey { get; set; }
        public long SubscribeAsOf { get; set; }
        public string ExternalToken { get; set; }
        public string Json { get; set; }
    }

    public class ErrorRow
    {
        public int Id { get; set; }
        public string WorkflowId { get; set; }
        public string ExecutionPointerId { get; set; }
        public DateTime ErrorTime { get; set; }
        public string Message { get; set; }
    }

    public class WorkflowDbContext : DbContext
    {
        private readonly string connectionString;
        public WorkflowDbContext(string connectionString) { this.connectionString = connectionString; }
        public DbSet<WorkflowRow> Workflows { get; set; }
        public DbSet<EventRow> Events { get; set; }
        public DbSet<SubscriptionRow> Subscriptions { get; set; }
        public DbSet<ErrorRow> ExecutionErrors { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite(connectionString);
    }

    public class SqlitePersistenceProvider : IPersistenceProvider
    {
        private static readonly JsonSerializerSettings JsonSettings = new() { TypeNameHandling = TypeNameHandling.All };
        private readonly string connectionString;
        private readonly bool canCreateDB;
        private readonly object padlock = new();

        public SqlitePersistenceProvider(string connectionString, bool canCreateDB)
        {
            this.connectionString = connectionString;
            this.canCreateDB = canCreateDB;
        }

        public bool SupportsScheduledCommands => false;

        static string ToJson(object o) => JsonConvert.SerializeObject(o, JsonSettings);
        static T FromJson<T>(string s) => JsonConvert.DeserializeObject<T>(s, JsonSettings);
        static long Ticks(DateTime t) => t.ToUniversalTime().Ticks;

        // every call runs in its own context, one at a time (SQLite has one writer)
        private T Db<T>(Func<WorkflowDbContext, T> work)
        {
            lock (padlock)
            {
                using var db = new WorkflowDbContext(connectionString);
                var result = work(db);
                db.SaveChanges();
                return result;
            }
        }
        private Task Db(Action<WorkflowDbContext> work) => Task.FromResult(Db(db => { work(db); return 0; }));

        public void EnsureStoreExists()
        {
            if (canCreateDB) Db(db => db.Database.EnsureCreated());
        }

        // ---- workflows
        static void Fill(WorkflowRow row, WorkflowInstance w)
        {
            row.Id = w.Id;
            row.WorkflowDefinitionId = w.WorkflowDefinitionId;
            row.Status = (int)w.Status;
            row.NextExecution = w.NextExecution;
            row.CreateTime = Ticks(w.CreateTime);
            row.Json = ToJson(w);
        }

        public Task<string> CreateNewWorkflow(WorkflowInstance workflow, CancellationToken cancellationToken = default)
        {
            workflow.Id = Guid.NewGuid().ToString();
            return Task.FromResult(Db(db => { var row = new WorkflowRow(); Fill(row, workflow); db.Workflows.Add(row); return workflow.Id; }));
        }

        public Task PersistWorkflow(WorkflowInstance workflow, CancellationToken cancellationToken = default) =>
            Db(db =>
            {
                var row = db.Workflows.Find(workflow.Id);
                if (row == null) { row = new WorkflowRow(); db.Workflows.Add(row); }
                Fill(row, workflow);
            });

        public async Task PersistWorkflow(WorkflowInstance workflow, List<EventSubscription> subscriptions, CancellationToken cancellationToken = default)
        {
            await PersistWorkflow(workflow, cancellationToken);
            foreach (var s in subscriptions) await CreateEventSubscription(s, cancellationToken);
        }

        public Task<IEnumerable<string>> GetRunnableInstances(DateTime asAt, CancellationToken cancellationToken = default)
        {
            long now = Ticks(asAt);
            return Task.FromResult<IEnumerable<string>>(Db(db => db.Workflows
                .Where(w => w.NextExecution != null && w.NextExecution <= now && w.Status == (int)WorkflowStatus.Runnable)
                .Select(w => w.Id).ToList()));
        }

        public Task<IEnumerable<WorkflowInstance>> GetWorkflowInstances(WorkflowStatus? status, string type, DateTime? createdFrom, DateTime? createdTo, int skip, int take)
        {
            long? from = createdFrom.HasValue ? Ticks(createdFrom.Value) : null, to = createdTo.HasValue ? Ticks(createdTo.Value) : null;
            int? st = (int?)status;
            return Task.FromResult<IEnumerable<WorkflowInstance>>(Db(db => db.Workflows
                .Where(w => (st == null || w.Status == st) && (type == null || w.WorkflowDefinitionId == type)
                            && (from == null || w.CreateTime >= from) && (to == null || w.CreateTime <= to))
                .OrderBy(w => w.CreateTime).Skip(skip).Take(take).Select(w => w.Json).ToList()
                .Select(FromJson<WorkflowInstance>).ToList()));
        }

        public Task<WorkflowInstance> GetWorkflowInstance(string Id, CancellationToken cancellationToken = default) =>
            Task.FromResult(Db(db => db.Workflows.Find(Id) is WorkflowRow row ? FromJson<WorkflowInstance>(row.Json) : null));

        public Task<IEnumerable<WorkflowInstance>> GetWorkflowInstances(IEnumerable<string> ids, CancellationToken cancellationToken = default)
        {
            var list = ids?.ToList() ?? new List<string>();
            return Task.FromResult<IEnumerable<WorkflowInstance>>(Db(db => db.Workflows.Where(w => list.Contains(w.Id))
                .Select(w => w.Json).ToList().Select(FromJson<WorkflowInstance>).ToList()));
        }

        // ---- subscriptions
        public Task<string> CreateEventSubscription(EventSubscription subscription, CancellationToken cancellationToken = default)
        {
            subscription.Id = Guid.NewGuid().ToString();
            return Task.FromResult(Db(db =>
            {
                db.Subscriptions.Add(new SubscriptionRow
                {
                    Id = subscription.Id, EventName = subscription.EventName, EventKey = subscription.EventKey,
                    SubscribeAsOf = Ticks(subscription.SubscribeAsOf), ExternalToken = subscription.ExternalToken, Json = ToJson(subscription)
                });
                return subscription.Id;
            }));
        }

        public Task<IEnumerable<EventSubscription>> GetSubscriptions(string eventName, string eventKey, DateTime asOf, CancellationToken cancellationToken = default)
        {
            long t = Ticks(asOf);
            return Task.FromResult<IEnumerable<EventSubscription>>(Db(db => db.Subscriptions
                .Where(s => s.EventName == eventName && s.EventKey == eventKey && s.SubscribeAsOf <= t)
                .Select(s => s.Json).ToList().Select(FromJson<EventSubscription>).ToList()));
        }

        public Task TerminateSubscription(string eventSubscriptionId, CancellationToken cancellationToken = default) =>
            Db(db => { if (db.Subscriptions.Find(eventSubscriptionId) is SubscriptionRow row) db.Subscriptions.Remove(row); });

        public Task<EventSubscription> GetSubscription(string eventSubscriptionId, CancellationToken cancellationToken = default) =>
            Task.FromResult(Db(db => db.Subscriptions.Find(eventSubscriptionId) is SubscriptionRow row ? FromJson<EventSubscription>(row.Json) : null));

        public Task<EventSubscription> GetFirstOpenSubscription(string eventName, string eventKey, DateTime asOf, CancellationToken cancellationToken = default)
        {
            long t = Ticks(asOf);
            return Task.FromResult(Db(db => db.Subscriptions
                .Where(s => s.EventName == eventName && s.EventKey == eventKey && s.SubscribeAsOf <= t && s.ExternalToken == null)
                .OrderBy(s => s.SubscribeAsOf).Select(s => s.Json).FirstOrDefault() is string json ? FromJson<EventSubscription>(json) : null));
        }

        public Task<bool> SetSubscriptionToken(string eventSubscriptionId, string token, string workerId, DateTime expiry, CancellationToken cancellationToken = default) =>
            Task.FromResult(Db(db =>
            {
                if (db.Subscriptions.Find(eventSubscriptionId) is not SubscriptionRow row || row.ExternalToken != null) return false;
                var s = FromJson<EventSubscription>(row.Json);
                s.ExternalToken = token; s.ExternalWorkerId = workerId; s.ExternalTokenExpiry = expiry;
                row.ExternalToken = token; row.Json = ToJson(s);
                return true;
            }));

        public Task ClearSubscriptionToken(string eventSubscriptionId, string token, CancellationToken cancellationToken = default) =>
            Db(db =>
            {
                if (db.Subscriptions.Find(eventSubscriptionId) is not SubscriptionRow row) return;
                if (row.ExternalToken != token) throw new InvalidOperationException();
                var s = FromJson<EventSubscription>(row.Json);
                s.ExternalToken = null; s.ExternalWorkerId = null; s.ExternalTokenExpiry = null;
                row.ExternalToken = null; row.Json = ToJson(s);
            });

        // ---- events
        public Task<string> CreateEvent(Event newEvent, CancellationToken cancellationToken = default)
        {
            newEvent.Id = Guid.NewGuid().ToString();
            return Task.FromResult(Db(db =>
            {
                db.Events.Add(new EventRow
                {
                    Id = newEvent.Id, EventName = newEvent.EventName, EventKey = newEvent.EventKey,
                    EventTime = Ticks(newEvent.EventTime), IsProcessed = newEvent.IsProcessed, Json = ToJson(newEvent)
                });
                return newEvent.Id;
            }));
        }

        public Task<Event> GetEvent(string id, CancellationToken cancellationToken = default) =>
            Task.FromResult(Db(db => db.Events.Find(id) is EventRow row ? WithProcessed(row) : null));

        static Event WithProcessed(EventRow row) { var e = FromJson<Event>(row.Json); e.IsProcessed = row.IsProcessed; return e; }

        public Task<IEnumerable<string>> GetRunnableEvents(DateTime asAt, CancellationToken cancellationToken = default)
        {
            long t = Ticks(asAt);
            return Task.FromResult<IEnumerable<string>>(Db(db => db.Events.Where(e => !e.IsProcessed && e.EventTime <= t)
                .OrderBy(e => e.EventTime).Select(e => e.Id).ToList()));
        }

        public Task<IEnumerable<string>> GetEvents(string eventName, string eventKey, DateTime asOf, CancellationToken cancellationToken = default)
        {
            long t = Ticks(asOf);
            return Task.FromResult<IEnumerable<string>>(Db(db => db.Events
                .Where(e => e.EventName == eventName && e.EventKey == eventKey && e.EventTime >= t).Select(e => e.Id).ToList()));
        }

        public Task MarkEventProcessed(string id, CancellationToken cancellationToken = default) =>
            Db(db => { if (db.Events.Find(id) is EventRow row) row.IsProcessed = true; });

        public Task MarkEventUnprocessed(string id, CancellationToken cancellationToken = default) =>
            Db(db => { if (db.Events.Find(id) is EventRow row) row.IsProcessed = false; });

        // ---- errors
        public Task PersistErrors(IEnumerable<ExecutionError> errors, CancellationToken cancellationToken = default) =>
            Db(db => db.ExecutionErrors.AddRange(errors.Select(e => new ErrorRow
            {
                WorkflowId = e.WorkflowId, ExecutionPointerId = e.ExecutionPointerId, ErrorTime = e.ErrorTime, Message = e.Message
            })));

        // ---- scheduled commands (not supported: SupportsScheduledCommands is false, so the runtime never calls these)
        public Task ScheduleCommand(ScheduledCommand command) => throw new NotSupportedException();
        public Task ProcessCommands(DateTimeOffset asOf, Func<ScheduledCommand, Task> action, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
