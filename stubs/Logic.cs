// Stand-in for the SelraNia server (the host program, not part of this repository):
// its settings, sessions and logic layer, working on the stand-in's in-memory store.
#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Meeting;
using SelraNia.Common.Types;
using SelraNia.Server.ConfigurationLibrary;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;

#endregion

namespace SelraNia.Common.Config {
    public static class GlobalSettings {
        public static bool IsServer { get; set; }
        public static LogicLayer Logic { get; } = new LogicLayer();
        public static ServerSettings ServerSettings { get; } = new ServerSettings();
    }

    public class CommonSessionInfo {
        [ThreadStatic]
        private static CommonSessionInfo current;

        public CommonSessionInfo(long userID)
            : this(userID, userID, false, null) {
        }

        public CommonSessionInfo(long userID, long realUserID, bool isSystem, Version version) {
            UserID = userID;
        }

        public long UserID { get; }

        public static void SetThreadSession(CommonSessionInfo session) {
            current = session;
        }
    }

    public static class PrincipalInfo {
        [ThreadStatic]
        private static bool isApplicationAdministrator;

        public static bool IsApplicationAdministrator {
            get { return isApplicationAdministrator; }
            set { isApplicationAdministrator = value; }
        }
    }
}

namespace SelraNia.Server.ConfigurationLibrary {
    public class ServerSettings {
        public ServerSettingsSection this[string section] {
            get { return new ServerSettingsSection(Store.Data.Settings.TryGetValue(section, out var values) ? values : new Dictionary<string, string>()); }
        }
    }

    public class ServerSettingsSection {
        private readonly Dictionary<string, string> values;

        public ServerSettingsSection(Dictionary<string, string> values) {
            this.values = values;
        }

        public string AsString(string key, string defaultValue) {
            return values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public long AsLong(string key, long defaultValue) {
            return values.TryGetValue(key, out string value) && long.TryParse(value, out long result) ? result : defaultValue;
        }
    }
}

namespace SelraNia.Server.Logic {
    public interface IABServerPlugIn {
        void OnLoad();
        void OnUnload();
    }

    public static class ServerSetup {
        public static void Setup() {
            Store.Load();
        }
    }

    public class LogicLayer {
        public TaskLogic TaskLogic { get; } = new TaskLogic();
        public PrincipalLogic PrincipalLogic { get; } = new PrincipalLogic();
        public DocLogic DocLogic { get; } = new DocLogic();
        public MeetingLogic MeetingLogic { get; } = new MeetingLogic();
        public StandAloneLogic StandAloneLogic { get; } = new StandAloneLogic();
        public AdminLogic AdminLogic { get; } = new AdminLogic();
    }

    public class TaskLogic {
        public Doc CreateTask(TaskDetails details, CustomFieldStruct[] fields, bool notify, ref HashSet<long> assignedUsers, bool isImport) {
            var doc = new Doc {
                EntityID = Store.NextID(),
                Subject = details.Subject,
                DescriptionHtml = details.DescriptionHtml,
                From = details.From,
                TemplateID = details.TemplateID,
                Status = details.SaveAsDraft ? StatusEnum.None : StatusEnum.NotStarted,
                Reference = details.Reference,
                Recipients = details.ToRecipients.Distinct().ToArray(),
                Viewers = (details.CcRecipients ?? new long[0]).Distinct().ToArray(),
                CustomFields = (fields ?? new CustomFieldStruct[0]).ToList(),
                Details = details
            };
            assignedUsers = new HashSet<long>(doc.Recipients.Concat(doc.Viewers));
            Store.Docs.Add(doc.EntityID, doc);
            Store.Record(string.Format("Task #{0} created: {1} fields: {2}", doc.EntityID, Store.Json(details), Store.Json(doc.CustomFields)), () => Store.Docs.Remove(doc.EntityID));
            return doc;
        }

        public void CompleteTask(long[] ids, TaskComplete[] completes, bool moveToRecycle) {
            for (int i = 0; i < ids.Length; i++) {
                Finalize(ids[i], StatusEnum.Completed, completes[i].Comment);
            }
        }

        public void RejectTask(long id, string text, string html, SendMailEnum mail) {
            Finalize(id, StatusEnum.Rejected, text);
        }

        private static void Finalize(long id, StatusEnum status, string comment) {
            Doc doc = Store.RequireDoc(id);
            if (doc.IsFinalized)
                throw new InvalidOperationException(string.Format("Item #{0} is already finalized.", id));
            StatusEnum previous = doc.Status;
            doc.Status = status;
            Store.Record(string.Format("Item #{0} {1}: {2}", id, status, comment), () => doc.Status = previous);
        }

        /// <summary>
        /// Moves a date past the week's end (Friday and Saturday).
        /// </summary>
        public static DateTime GetNewWorkDateForPrincipal(DateTime date, long principalID) {
            while (date.DayOfWeek == DayOfWeek.Friday || date.DayOfWeek == DayOfWeek.Saturday)
                date = date.AddDays(1);
            return date;
        }
    }

    public class PrincipalLogic {
        public Principal PrincipalByEmail(string email, bool reload) {
            return Store.Principals.Values.FirstOrDefault(p => string.Equals(p.EmailPrimary, email, StringComparison.OrdinalIgnoreCase));
        }

        public List<Principal> PrincipalsByEmail(string[] emails, bool reload) {
            return emails.Select(e => PrincipalByEmail(e, reload)).Where(p => p != null).ToList();
        }

        /// <summary>
        /// Account id of an id or a name; -1 when unknown.
        /// </summary>
        public static long GetAccountIDByName(string name) {
            Principal p = long.TryParse(name, out long id) ? PrincipalCache.GetPrincipal(id)
                : Store.Principals.Values.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return p == null ? -1 : p.EntityID;
        }
    }

    public class DocLogic {
        public void AddAttachment(long docID, string name, AttachmentTypeEnum type, string link, byte[] data, string comment = null, bool notify = false) {
            Doc doc = Store.RequireDoc(docID);
            var attachment = new Attachment { EntityID = Store.NextID(), Name = name, AttachType = type, Data = data };
            doc.Attachments.Add(attachment);
            Store.Record(string.Format("Attachment '{0}' ({1}, {2} bytes) added to item #{3}.", name, type, data == null ? 0 : data.Length, docID), () => doc.Attachments.Remove(attachment));
        }

        public byte[] GetAttachmentData(long attachmentID) {
            return Store.Data.Templates.SelectMany(t => t.Attachments).Concat(Store.Docs.Values.SelectMany(d => d.Attachments))
                .First(a => a.EntityID == attachmentID).Data;
        }

        public void UpdateDocs(long userID, CDocDataSet[] docs) {
            foreach (CDocDataSet set in docs) {
                DataUtil.Apply(set, string.Format("updated by user #{0}", userID));
            }
        }
    }

    public class MeetingLogic {
        /// <summary>
        /// Reads a Word (.docx) file; the document it belongs to is its custom property DocID.
        /// </summary>
        public DocumentData GetAsposeDocFromFile(byte[] data) {
            using (var zip = new ZipArchive(new MemoryStream(data))) {
                ZipArchiveEntry entry = zip.GetEntry("docProps/custom.xml") ?? throw new InvalidDataException("The Word file has no custom properties.");
                XElement property = XDocument.Load(entry.Open()).Descendants().FirstOrDefault(e => e.Name.LocalName == "property" && (string)e.Attribute("name") == "DocID")
                    ?? throw new InvalidDataException("The Word file has no DocID property.");
                long docID = long.Parse(property.Value.Trim());
                Doc doc = Store.GetDoc(docID);
                var set = doc == null ? new CDocDataSet() : DataUtil.ConvertToClientDocDataSet(doc);
                set.PrimaryDoc.DocID = docID;
                return new DocumentData(set);
            }
        }

        public CDocDataSet PublishDocument(long userID, CDocDataSet set, List<string> refs, string attachmentName, bool attachImage, byte[] data, DocSendActionEnum action) {
            Doc doc = DataUtil.Apply(set, string.Format("published by user #{0} ({1}, children {2})", userID, action, string.Join(",", refs)));
            var attachment = new Attachment { EntityID = Store.NextID(), Name = attachmentName, AttachType = attachImage ? AttachmentTypeEnum.Image : AttachmentTypeEnum.DocLink, Data = data };
            doc.Attachments.Add(attachment);
            Store.Record(string.Format("Attachment '{0}' ({1}) added to published document #{2}.", attachmentName, attachment.AttachType, doc.EntityID), () => doc.Attachments.Remove(attachment));
            return set;
        }
    }

    public class StandAloneLogic {
        public void AddDocActivity(long docID, ActivityTypeEnum type, string text, string html) {
            Store.RequireDoc(docID);
            var activity = new Activity(docID, type, text, html);
            Store.Activities.Add(activity);
            Store.Record(string.Format("Activity {0} added to item #{1}: {2}", type, docID, Store.Json(text)), () => Store.Activities.Remove(activity));
        }
    }

    public class AdminLogic {
        public bool SendSystemAlert(AlertDetails details) {
            Store.Alerts.Add(details);
            Store.Record(string.Format("System alert from {0} to {1}: {2} | {3} | attachments: {4}", details.From, details.To, Store.Json(details.Subject), Store.Json(details.Body),
                string.Join(", ", details.Attachments.Select(a => a.Name + " (" + a.Data.Length + " bytes)"))));
            return true;
        }
    }
}

namespace SelraNia.Server.Logic.PrincipalValidators {
    public class ABPrincipalAuthenticationRow {
        public long PrincipalID { get; set; }
    }

    public class PrincipalAuthenticationDataSet {
        public List<ABPrincipalAuthenticationRow> ABPrincipalAuthentication { get; } = new List<ABPrincipalAuthenticationRow>();
    }

    public class LoginValidator {
        public static LoginValidator Current { get; } = new LoginValidator();

        public PrincipalAuthenticationDataSet PrincipalsByEmail(string email) {
            var ds = new PrincipalAuthenticationDataSet();
            foreach (Principal p in SelraNia.Common.Config.GlobalSettings.Logic.PrincipalLogic.PrincipalsByEmail(new[] { email }, false)) {
                ds.ABPrincipalAuthentication.Add(new ABPrincipalAuthenticationRow { PrincipalID = p.EntityID });
            }
            return ds;
        }
    }
}
