// Stand-in for the SelraNia server (the host program, not part of this repository):
// its data layer, client data sets and helpers, working on the stand-in's in-memory store.
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;

#endregion

namespace SelraNia.Server.Data {
    public class ConnectionContext : IDisposable {
        public static ConnectionContext Current {
            get { return new ConnectionContext(); }
        }

        public bool InTransaction {
            get { return Store.InTransaction; }
        }

        public void Open() {
        }

        public void BeginTransaction(string name) {
            Store.InTransaction = true;
        }

        public void Commit() {
            Store.Commit();
        }

        public void Rollback() {
            Store.Rollback();
        }

        public void Close() {
        }

        public void Dispose() {
        }

        public static DistributionCollection GetDistributionCollection() {
            return new DistributionCollection();
        }
    }

    public class DistributionCollection {
        public void Add(long itemID, DistributionEventTypeEnum type, StatusEnum previousStatus, bool sendMail, List<long> users) {
            var e = new DistributionEvent(itemID, type, previousStatus, users);
            Store.Events.Add(e);
            Store.Record(string.Format("Distribution event {0} for item #{1} (was {2}), users: {3}", type, itemID, previousStatus, string.Join(",", users)), () => Store.Events.Remove(e));
        }
    }

    public static class DocCommands {
        public static void SetIsReadItem(long userID, long itemID) {
            Doc doc = Store.RequireDoc(itemID);
            if (doc.ReadBy.Contains(userID)) return;
            doc.ReadBy.Add(userID);
            Store.Record(string.Format("Item #{0} read by user #{1}.", itemID, userID), () => doc.ReadBy.Remove(userID));
        }

        public static void StartItem(long userID, long itemID) {
            Doc doc = Store.RequireDoc(itemID);
            StatusEnum previous = doc.Status;
            doc.UserStatuses[userID] = StatusEnum.InProcess;
            if (previous == StatusEnum.NotStarted) doc.Status = StatusEnum.InProcess;
            Store.Record(string.Format("Item #{0} started by user #{1}.", itemID, userID), () => { doc.UserStatuses.Remove(userID); doc.Status = previous; });
        }

        public static IEnumerable<LookupValue> GetLookupFields(Field field) {
            return field.Lookups;
        }

        public static List<ABLookupValue> GetDefaultLookupFields(Field field) {
            return field.Lookups.Where(l => l.IsDefault).Select(l => new ABLookupValue { LookupID = l.EntityID }).ToList();
        }
    }

    public static class UserCommands {
        public static long UserByEmail(string email) {
            Principal p = SelraNia.Common.Config.GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(email, false);
            return p == null ? -1 : p.EntityID;
        }
    }

    public static class DataUtil {
        public static CDocDataSet ConvertToClientDocDataSet(Doc doc) {
            var set = new CDocDataSet();
            set.PrimaryDoc.DocID = doc.EntityID;
            set.PrimaryDoc.CustomTemplateID = doc.TemplateID;
            set.PrimaryDoc.Subject = doc.Subject;
            set.PrimaryDoc.DescriptionHTML = doc.DescriptionHtml;
            set.PrimaryDoc.Status = (int)doc.Status;
            set.PrimaryDoc.From = doc.From;
            set.ToUsers.AddRange(doc.Recipients);
            set.CcUsers.AddRange(doc.Viewers);
            set.CustomFields.AddRange(doc.CustomFields.Select(f => new CDocDataSet.CustomFieldsRow { FieldID = f.FieldID, StringValue = f.StringValue, IntValue = f.IntValue, FloatValue = f.FloatValue, DateValue = f.DateValue }));
            return set;
        }

        /// <summary>
        /// Writes a client data set back to its document in the store.
        /// </summary>
        public static Doc Apply(CDocDataSet set, string how) {
            Doc doc = Store.RequireDoc(set.PrimaryDoc.DocID);
            CDocDataSet before = ConvertToClientDocDataSet(doc);
            Write(doc, set);
            Store.Record(string.Format("Document #{0} {1}: {2}", doc.EntityID, how, Store.Json(set)), () => Write(doc, before));
            return doc;
        }

        private static void Write(Doc doc, CDocDataSet set) {
            doc.Subject = set.PrimaryDoc.Subject;
            doc.DescriptionHtml = set.PrimaryDoc.DescriptionHTML;
            doc.Status = (StatusEnum)set.PrimaryDoc.Status;
            doc.From = set.PrimaryDoc.From;
            doc.Recipients = set.ToUsers.ToArray();
            doc.Viewers = set.CcUsers.ToArray();
            doc.CustomFields = set.CustomFields.Cast<CustomFieldStruct>().ToList();
        }
    }
}

namespace SelraNia.Server.Data.Dashboard {
    public class DashboardModal {
        public static DashboardModal Modal { get; } = new DashboardModal();

        public List<Members> GetGroupMembers(long groupID, bool recursive) {
            var group = PrincipalCache.GetPrincipal(groupID) as Group;
            return group == null ? new List<Members>() : group.Members.Select(m => new Members { ID = m.EntityID }).ToList();
        }

        public bool UseDateTime(long templateID, long? principalID) {
            Template template = TemplateCache.GetTemplate(templateID);
            return template != null && template.UseDateTime;
        }
    }
}

namespace SelraNia.Server.Data.Dashboard.BusinessLogic {
    public class Members {
        public long ID { get; set; }
    }
}
