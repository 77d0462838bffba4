// Stand-in for the SelraNia server (the host program, not part of this repository):
// its shared entities, client data sets and helpers.
#region Using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;

#endregion

namespace SelraNia.Shared.Web.Common.Entities {
    public class TaskDetails {
        public string Subject { get; set; }
        public SendMailEnum MailOptionsKeys { get; set; }
        public string DescriptionHtml { get; set; }
        public string DescriptionText { get; set; }
        public long TemplateID { get; set; }
        public PriorityEnum Priority { get; set; }
        public long FolderID { get; set; }
        public long[] DocParentIDs { get; set; }
        public string Reference { get; set; }
        public bool PerformDuplicationCheck { get; set; }
        public bool DuplicatesIncludeSubject { get; set; }
        public long DuplicatesSearchXDaysBefore { get; set; }
        public long From { get; set; }
        public long[] ToRecipients { get; set; }
        public long[] CcRecipients { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DatePlannedComplete { get; set; }
        public bool SaveAsDraft { get; set; }
    }

    public class CustomFieldStruct {
        public long FieldID { get; set; }
        public string StringValue { get; set; }
        public long IntValue { get; set; }
        public double FloatValue { get; set; }
        public DateTime DateValue { get; set; }
    }

    public class TaskComplete {
        public CompleteActionEnum CompleteAction { get; set; }
        public DateTime DateComplete { get; set; }
        public string Comment { get; set; }
        public string RichComment { get; set; }
        public bool MoveToRecycle { get; set; }
    }
}

namespace SelraNia.Shared.Web.Common.Entities.TopSql {
    public class LookupValue : SelraNia.Common.Entities.CommonEntity {
        public string Value { get; set; }
        public bool IsDefault { get; set; }
    }

    public class ABLookupValue {
        public long LookupID { get; set; }
    }
}

namespace SelraNia.Shared.Web.Common.Helpers {
    public static class HtmlHelper {
        public static string HtmlStripTags(string html, bool decode) {
            string text = Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty);
            return decode ? WebUtility.HtmlDecode(text) : text;
        }
    }

    /// <summary>
    /// Applies a template's system defaults (named after a property) to the properties still unset.
    /// </summary>
    public class TypeDefaults<T> {
        private readonly Template template;

        public TypeDefaults(Template template, DocTypeEnum type) {
            this.template = template;
        }

        public void ApplyDefaults(ref T details) {
            foreach (TemplateFieldDefault d in template.FieldsDefaults) {
                PropertyInfo p = typeof(T).GetProperty(d.Name ?? string.Empty, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (d.FieldID != -1 || p == null || !p.CanWrite) continue;
                object value = p.GetValue(details);
                if (value != null && !value.Equals(p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null)) continue;
                p.SetValue(details, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, d.Value, true) : Convert.ChangeType(d.Value, p.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }
}

namespace SelraNia.Common.ClientDataSets {
    public class CDocDataSet {
        public PrimaryDocRow PrimaryDoc { get; } = new PrimaryDocRow();
        public List<long> ToUsers { get; } = new List<long>();
        public List<long> CcUsers { get; } = new List<long>();
        public List<CustomFieldsRow> CustomFields { get; } = new List<CustomFieldsRow>();

        public class PrimaryDocRow {
            public long DocID { get; set; }
            public long CustomTemplateID { get; set; }
            public string Subject { get; set; }
            public string DescriptionHTML { get; set; }
            public string DescriptionText { get; set; }
            public int Status { get; set; }
            public long From { get; set; }
        }

        public class CustomFieldsRow : CustomFieldStruct {
        }
    }
}

namespace SelraNia.Common.Helpers {
    public static class CDocHelper {
        public static void SetFromUser(CDocDataSet set, long userID) {
            set.PrimaryDoc.From = userID;
        }

        public static void SetAsToUser(CDocDataSet set, long userID) {
            set.CcUsers.Remove(userID);
            if (!set.ToUsers.Contains(userID)) set.ToUsers.Add(userID);
        }

        public static void SetAsCcUser(CDocDataSet set, long userID) {
            if (!set.ToUsers.Contains(userID) && !set.CcUsers.Contains(userID)) set.CcUsers.Add(userID);
        }
    }
}

namespace SelraNia.Common.Meeting {
    public class DocumentData {
        private readonly DocumentItem mainItem;

        public DocumentData(CDocDataSet datasource) {
            mainItem = new DocumentItem(datasource);
        }

        public DocumentItem GetMainItem() {
            return mainItem;
        }
    }

    public class DocumentItem {
        public DocumentItem(CDocDataSet datasource) {
            Datasource = datasource;
        }

        public CDocDataSet Datasource { get; }
    }
}

namespace SelraNia.Server.Common.Helpers {
    /// <summary>
    /// Replaces the numerator bookmark of a new item's subject and text fields with the template's next number.
    /// </summary>
    public class ItemDetailsNumeratorHelper {
        public const string Bookmark = "<#Numerator#>";
        private readonly Dictionary<long, long> numbers = new Dictionary<long, long>();

        public static ItemDetailsNumeratorHelper Instance { get; } = new ItemDetailsNumeratorHelper();

        public void ReplaceDocNumeratorBookmarks(ref TaskDetails details, ref List<CustomFieldStruct> fields, long templateID) {
            long id = templateID > 0 ? templateID : details.TemplateID;
            if (!(details.Subject ?? string.Empty).Contains(Bookmark) && !fields.Exists(f => (f.StringValue ?? string.Empty).Contains(Bookmark))) return;
            numbers[id] = numbers.TryGetValue(id, out long n) ? n + 1 : 1;
            string number = numbers[id].ToString(CultureInfo.InvariantCulture);
            details.Subject = details.Subject?.Replace(Bookmark, number);
            foreach (CustomFieldStruct f in fields) f.StringValue = f.StringValue?.Replace(Bookmark, number);
        }
    }
}
