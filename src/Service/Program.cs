/*
 * Runs a configured set of gateway tasks on a timer until the process gets SIGINT or SIGTERM. Main
 * installs an assembly resolver, reads the options once, and has CreateTasks build each named task
 * and configure it with that same options object. A System.Threading.Timer then calls RunTasks at
 * once and every interval seconds, while the main thread waits on an event that the signal
 * handlers set. On stop, the timer is disposed before any task, so no run is still using a task
 * when it is disposed. A startup failure gives exit code 1 and a normal stop gives 0.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using SelraNia.EmailGateway.Logic.Tasks;
using SelraNia.EmailGateway.Logic.Tools;

#endregion

namespace SelraNia.EmailGateway
{
    /// <summary>
    /// The e-mail gateway service: creates the tasks named in the settings and runs them
    /// every TimerInterval seconds until it is stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Namespace of the gateway tasks, which are created by name.
        /// </summary>
        private const string tasksNamespace = "SelraNia.EmailGateway.Logic.Tasks";

        public static int Main(string[] args)
        {
            // Plugins are DLL files of their own name in the program's folder.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                // The runtime calls this only after its own probing fails. For a request for "A.B,
                // Version=…" it looks for A.B.dll in the base directory, and a null result lets
                // the load fail as usual.
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };

            List<IGatewayTask> tasks;
            try
            {
                // Any error from reading settings or creating tasks, such as an unknown task name,
                // is logged and stops startup here.
                tasks = CreateTasks(ReadOptions());
            }
            catch (Exception ex)
            {
                LogTool.Instance.Fatal("Failed to start the gateway.", ex);
                return 1;
            }

            // The default is 60 seconds. A value of 0 makes the timer run the tasks only once.
            int interval = ConfigTool.ReadSettings(ConfigTool.Keys.TimerInterval, 60);
            Timer timer;
            // Setting Cancel keeps the runtime from ending the process on the signal, so Main goes
            // on to the shutdown code below.
            using (var stopped = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, x => { x.Cancel = true; stopped.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, x => { x.Cancel = true; stopped.Set(); }))
            {
                // Timer callbacks run on pool threads and can overlap when a run outlasts the
                // interval; RunTasks skips any task whose Busy is true. The timer is declared
                // outside the using block so that it can be disposed after it.
                timer = new Timer(x => RunTasks(tasks), null, TimeSpan.Zero, TimeSpan.FromSeconds(interval));
                LogTool.Instance.InfoFormat("Gateway started: {0} task(s) every {1} second(s).", tasks.Count, interval);
                stopped.Wait();
            }

            // A run in progress ends before the tasks are disposed.
            timer.DisposeAsync().AsTask().Wait();

            foreach (IDisposable task in tasks.OfType<IDisposable>())
            {
                task.Dispose();
            }
            LogTool.Instance.Info("Gateway stopped.");
            return 0;
        }

        /// <summary>
        /// Reads the gateway options from the application settings.
        /// </summary>
        public static GatewayOptions ReadOptions()
        {
            var options = new GatewayOptions();
            options.ServerConnection = ConfigTool.ReadConnectionString(null);
            options.ConfigLocation = Path.Combine(AppContext.BaseDirectory, ConfigTool.ReadSettings(ConfigTool.Keys.ConfigLocation, "Mailboxes"));
            options.ValidateSender = ConfigTool.ReadSettings(ConfigTool.Keys.ValidateSender, false);
            options.ResponsePhrase = ConfigTool.ReadSettings(ConfigTool.Keys.ResponsePhrase, string.Empty);
            options.MaxFailures = ConfigTool.ReadSettings(ConfigTool.Keys.MaxFailures, 3);
            options.PluginNames = Split(ConfigTool.ReadSettings(ConfigTool.Keys.ServerPlugins, string.Empty));
            return options;
        }

        /// <summary>
        /// Creates and configures the tasks named in GatewayTasks.
        /// </summary>
        public static List<IGatewayTask> CreateTasks(GatewayOptions options)
        {
            var tasks = new List<IGatewayTask>();
            // An empty GatewayTasks setting gives no tasks, and the gateway then runs with nothing
            // to do.
            foreach (string name in Split(ConfigTool.ReadSettings(ConfigTool.Keys.GatewayTasks, string.Empty)))
            {
                // The full type name is tasksNamespace plus "." plus the setting entry, looked up
                // case-sensitively in the assembly that defines IGatewayTask. An unknown type, or
                // one that isn't an IGatewayTask, gives null.
                var task = typeof(IGatewayTask).Assembly.CreateInstance(tasksNamespace + "." + name) as IGatewayTask;
                if (task == null)
                {
                    throw new ArgumentException(string.Format("Wrong gateway task '{0}'.", name), ConfigTool.Keys.GatewayTasks);
                }

                task.Configure(options);
                tasks.Add(task);
            }
            return tasks;
        }

        /// <summary>
        /// Runs each task that isn't busy; a failed run is logged.
        /// </summary>
        private static void RunTasks(List<IGatewayTask> tasks)
        {
            foreach (IGatewayTask task in tasks)
            {
                if (task.Busy)
                {
                    continue;
                }

                // Each task has its own try, so one failing task doesn't stop the others in the
                // same run.
                try
                {
                    task.Run();
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Error(string.Format("Task '{0}' failed to run.", task.Name), ex);
                }
            }
        }

        private static List<string> Split(string list)
        {
            // Trimming happens after empty entries are removed, so "A, ,B," gives "A", "" and "B".
            // An empty task name then fails in CreateTasks.
            return list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
        }
    }
}
