// Stand-in for the SelraNia server (the host program, not part of this repository):
// its in-memory store, loaded by ServerSetup.Setup() from the plain data file that the
// SelraNiaDB connection string names. Every change is stored and logged on one line.
#region Using

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using log4net;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

#endregion

namespace SelraNia.Server {
    /// <summary>
    /// Contents of the stand-in's data file.
    /// </summary>
    public class StoreData {
        public List<User> Users { get; set; } = new List<User>();
        public List<Group> Groups { get; set; } = new List<Group>();
        public List<Field> Fields { get; set; } = new List<Field>();
        public List<Template> Templates { get; set; } = new List<Template>();
        public List<Doc> Docs { get; set; } = new List<Doc>();
        public Dictionary<string, Dictionary<string, string>> Settings { get; set; } = new Dictionary<string, Dictionary<string, string>>();
    }

    public record Activity(long DocID, ActivityTypeEnum Type, string Text, string Html);

    public record DistributionEvent(long ItemID, DistributionEventTypeEnum Type, StatusEnum PreviousStatus, List<long> Users);

    /// <summary>
    /// The stand-in's in-memory data.
    /// </summary>
    public static class Store {
        private static readonly ILog log = LogManager.GetLogger("SelraNia.Server");
        private static readonly List<Action> undo = new List<Action>();
        private static long lastID;

        public static StoreData Data { get; private set; } = new StoreData();
        public static Dictionary<long, Principal> Principals { get; } = new Dictionary<long, Principal>();
        public static Dictionary<long, Doc> Docs { get; } = new Dictionary<long, Doc>();
        public static List<Activity> Activities { get; } = new List<Activity>();
        public static List<DistributionEvent> Events { get; } = new List<DistributionEvent>();
        public static List<AlertDetails> Alerts { get; } = new List<AlertDetails>();
        public static List<string> Changes { get; } = new List<string>();
        public static bool InTransaction { get; set; }

        /// <summary>
        /// Loads the data file named by the SelraNiaDB connection string (relative to the program's folder).
        /// </summary>
        public static void Load() {
            var connection = ConfigurationManager.ConnectionStrings["SelraNiaDB"]
                ?? throw new ConfigurationErrorsException("The SelraNiaDB connection string is missing.");
            var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            string path = Path.Combine(AppContext.BaseDirectory, (string)builder["Data Source"]);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
            options.Converters.Add(new JsonStringEnumConverter());

            Data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path), options);
            Principals.Clear();
            Docs.Clear();
            Activities.Clear();
            Events.Clear();
            Alerts.Clear();
            Changes.Clear();
            undo.Clear();
            foreach (Principal p in Data.Users.Cast<Principal>().Concat(Data.Groups)) Principals[p.EntityID] = p;
            foreach (Doc d in Data.Docs) Docs[d.EntityID] = d;
            lastID = Docs.Keys.Concat(new long[] { 1000 }).Max();
            log.InfoFormat("Loaded {0}: {1} principals, {2} templates, {3} fields, {4} documents.", path, Principals.Count, Data.Templates.Count, Data.Fields.Count, Docs.Count);
        }

        public static long NextID() {
            return ++lastID;
        }

        public static Doc GetDoc(long id) {
            return Docs.TryGetValue(id, out Doc doc) ? doc : null;
        }

        public static Doc RequireDoc(long id) {
            return GetDoc(id) ?? throw new ArgumentException(string.Format("Document #{0} doesn't exist.", id));
        }

        /// <summary>
        /// Logs a change on one line; within a transaction, keeps its undo for a rollback.
        /// </summary>
        public static void Record(string change, Action undoChange = null) {
            Changes.Add(change);
            log.Info(change);
            if (InTransaction && undoChange != null) undo.Add(undoChange);
        }

        public static string Json(object value) {
            return JsonSerializer.Serialize(value);
        }

        public static void Commit() {
            undo.Clear();
            InTransaction = false;
        }

        public static void Rollback() {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
            InTransaction = false;
            Record("Transaction rolled back.");
        }
    }
}
