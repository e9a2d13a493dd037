using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using WorkflowCore.Interface;

namespace melneMex
{
    /// <summary>
    /// Owns the WorkflowCore host that runs the image workflows (ImgUploadWorkflow, PRIVERIOWorkflow).
    /// Workflows are kept in ./workflows.db, so a workflow queued up and not finished by one run is
    /// continued by the next run that starts the host.
    /// </summary>
    public class WorkflowManager
    {
        public const string DbFile = "workflows.db";

        private static WorkflowManager _instance = null;
        private static readonly object _padlock = new object();
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public IWorkflowHost host { get; private set; }

        private WorkflowManager()
        {
            IServiceCollection services = new ServiceCollection();
            services.AddLogging(logging => logging.AddConsole().SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning));
            services.AddWorkflow(options => options.UseSqlite($"Data Source={DbFile}", true));
            host = services.BuildServiceProvider().GetRequiredService<IWorkflowHost>();
            host.RegisterWorkflow<ImgUploadWorkflow, ImgUploadObject>();
            host.RegisterWorkflow<PRIVERIOWorkflow, PRIVERIOImage>();
            host.Start();
            log.Info("Workflow host started, workflows kept in {0}", System.IO.Path.GetFullPath(DbFile));
        }

        public static WorkflowManager GetInstance()
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    _instance = new WorkflowManager();
                }
                return _instance;
            }
        }

        public static void Shutdown()
        {
            lock (_padlock)
            {
                if (_instance == null) return;
                _instance.host.Stop();
                _instance = null;
            }
        }
    }
}
