// Stand-in for the SelraNia server (the host program, not part of this repository):
// its entities and caches, read from the stand-in's in-memory store.
#region Using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelraNia.Common.Types;
using SelraNia.Server;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;

#endregion

namespace SelraNia.Common.Entities {
    public class Entity {
        public static readonly DateTime NULL_DATE = new DateTime(1900, 1, 1);

        public long EntityID { get; set; }
    }

    public class CommonEntity : Entity {
        public enum InMemoryIDsEnum : long {
            DashboardID = -100
        }
    }

    public abstract class Principal : CommonEntity {
        public string Name { get; set; }
        public string EmailPrimary { get; set; }
        public string Interface { get; set; } = "en-US";
        public long[] DelegateIDs { get; set; } = new long[0];
        public abstract PrincipalTypeEnum PrincipalType { get; }

        public IEnumerable<Principal> Delegates {
            get { return DelegateIDs.Select(PrincipalCache.GetPrincipal).Where(p => p != null); }
        }

        public bool IsGroup() {
            return PrincipalType == PrincipalTypeEnum.Group;
        }
    }

    public class User : Principal {
        public UserTypesEnum UserType { get; set; }

        public override PrincipalTypeEnum PrincipalType {
            get { return PrincipalTypeEnum.User; }
        }
    }

    public class Group : Principal {
        public const long AllGroupID = 1;

        public long[] MemberIDs { get; set; } = new long[0];

        public IEnumerable<Principal> Members {
            get { return MemberIDs.Select(PrincipalCache.GetPrincipal).Where(p => p != null); }
        }

        public override PrincipalTypeEnum PrincipalType {
            get { return PrincipalTypeEnum.Group; }
        }
    }

    public class TemplateField {
        public long FieldID { get; set; }
        public bool Enabled { get; set; } = true;
        public FieldUsageEnum Usage { get; set; }
    }

    public class TemplateFieldDefault {
        public long CustomFieldID { get; set; } = -1;
        public long FieldID { get; set; } = -1;
        public long LookupID { get; set; } = -1;
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Template : CommonEntity {
        public string Name { get; set; }
        public bool UseDateTime { get; set; }
        public List<TemplateField> Fields { get; set; } = new List<TemplateField>();
        public List<TemplateFieldDefault> FieldsDefaults { get; set; } = new List<TemplateFieldDefault>();
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
    }

    public class Field : CommonEntity {
        public string Name { get; set; }
        public FieldDataTypeEnum DataType { get; set; }
        public bool HasAnyRight { get; set; } = true;
        public Dictionary<string, Dictionary<string, string>> Properties { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        public List<LookupValue> Lookups { get; set; } = new List<LookupValue>();

        public string GetProperty(string section, string key, string defaultValue) {
            return Property(section, key, defaultValue);
        }

        public int GetProperty(string section, string key, int defaultValue) {
            return Property(section, key, defaultValue);
        }

        public float GetProperty(string section, string key, float defaultValue) {
            return Property(section, key, defaultValue);
        }

        public long GetProperty(string section, string key, long defaultValue) {
            return Property(section, key, defaultValue);
        }

        private T Property<T>(string section, string key, T defaultValue) {
            if (Properties.TryGetValue(section, out var values) && values.TryGetValue(key, out string value))
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return defaultValue;
        }
    }

    public class Attachment : CommonEntity {
        public string Name { get; set; }
        public AttachmentTypeEnum AttachType { get; set; }
        public byte[] Data { get; set; }
    }

    public class Doc : CommonEntity {
        public string Subject { get; set; }
        public string DescriptionHtml { get; set; }
        public long From { get; set; }
        public long TemplateID { get; set; }
        public StatusEnum Status { get; set; } = StatusEnum.NotStarted;
        public string Reference { get; set; } = Guid.NewGuid().ToString("N");
        public long[] Recipients { get; set; } = new long[0];
        public long[] Viewers { get; set; } = new long[0];
        public long[] ChildIDs { get; set; } = new long[0];
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
        public List<CustomFieldStruct> CustomFields { get; set; } = new List<CustomFieldStruct>();
        public Dictionary<long, StatusEnum> UserStatuses { get; set; } = new Dictionary<long, StatusEnum>();
        public List<long> ReadBy { get; set; } = new List<long>();
        public TaskDetails Details { get; set; }

        public bool IsFinalized {
            get { return Status == StatusEnum.Completed || Status == StatusEnum.Rejected; }
        }

        public int AttachmentCount {
            get { return Attachments.Count; }
        }

        public Doc[] ChildDocs {
            get { return ChildIDs.Select(Store.GetDoc).Where(d => d != null).ToArray(); }
        }

        public StatusEnum UserStatus(long userID) {
            return UserStatuses.TryGetValue(userID, out StatusEnum status) ? status : Status;
        }
    }

    public class AttachmentDetails {
        public AttachmentDetails(string name, byte[] data) {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }
    }

    public class AlertDetails {
        public AlertDetails(string from, string to, string subject, string body) {
            From = from;
            To = to;
            Subject = subject;
            Body = body;
        }

        public string From { get; }
        public string To { get; }
        public string Subject { get; }
        public string Body { get; }
        public List<AttachmentDetails> Attachments { get; } = new List<AttachmentDetails>();
    }

    public static class DocCache {
        public static Doc GetDoc(long id) {
            return Store.GetDoc(id);
        }

        public static Doc GetDoc(long id, bool reload) {
            return Store.GetDoc(id);
        }
    }

    public static class PrincipalCache {
        public static Principal GetPrincipal(long id) {
            return Store.Principals.TryGetValue(id, out Principal p) ? p : null;
        }

        public static Principal GetPrincipal(long id, bool reload) {
            return GetPrincipal(id);
        }
    }

    public static class TemplateCache {
        public static Template GetTemplate(long id) {
            return Store.Data.Templates.FirstOrDefault(t => t.EntityID == id);
        }
    }

    public static class FieldCache {
        public static Field GetField(long id) {
            return Store.Data.Fields.FirstOrDefault(f => f.EntityID == id);
        }
    }
}

namespace SelraNia.Common.Types {
    public enum DocRightsEnum {
        NoRights,
        ReadOnly,
        ReadWrite,
        View = ReadWrite,
        CopyTo = ReadOnly
    }

    public enum StatusEnum {
        None,
        NotStarted,
        InProcess,
        Completed,
        Rejected
    }

    public enum PriorityEnum {
        Low,
        Normal,
        High
    }

    public enum DistributionEventTypeEnum {
        None,
        Created,
        Reply,
        Completed
    }

    public enum ActivityTypeEnum {
        None,
        Comment
    }

    public enum AttachmentTypeEnum {
        None,
        File,
        Link,
        Image,
        DocLink
    }

    public enum CompleteActionEnum {
        None,
        Complete
    }

    public enum DocSendActionEnum {
        None,
        PublishWithNoEmails
    }

    public enum DocTypeEnum {
        None,
        Task
    }

    public enum FieldDataTypeEnum {
        None,
        Text,
        Numeric,
        Bool,
        Date,
        Lookup,
        MultiLookup,
        User
    }

    public enum FieldUsageEnum {
        Regular,
        Optional
    }

    public enum PrincipalTypeEnum {
        User,
        Group
    }

    public enum SendMailEnum {
        None
    }

    public enum UserTypesEnum {
        Regular,
        AllocatedByExternalUsers
    }
}
