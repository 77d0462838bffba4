// Stand-in for the SelraNia server (the host program, not part of this repository):
// its utilities, logging, gateway sessions and configuration protection.
#region Using

using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using log4net;

#endregion

namespace SelraNia.Common.Utilities {
    public static class HtmlTool {
        public enum Method {
            BodyOnly
        }

        /// <summary>
        /// Converts html to plain text; <see cref="string.Empty" /> for null.
        /// </summary>
        public static string ConvertToText(string html, Method method) {
            if (html == null) return string.Empty;
            Match body = Regex.Match(html, @"<body[^>]*>(.*?)(</body>|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string text = body.Success ? body.Groups[1].Value : html;
            text = Regex.Replace(text, @"<(script|style|head)[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<br\s*/?>|</p>|</div>|</tr>|</li>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            return WebUtility.HtmlDecode(text).Trim();
        }
    }

    public static class PathEx {
        private static readonly char[] invalid = "\\/:*?\"<>|".ToCharArray().Concat(System.IO.Path.GetInvalidFileNameChars()).ToArray();

        public static string EscapeFileName(string name) {
            return string.Concat(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c));
        }
    }

    public static class GuidHelper {
        public static string CreateReference() {
            return Guid.NewGuid().ToString("N");
        }
    }

    public static class Validation {
        /// <summary>
        /// Days from today of a date field's default ("today", "+N" or "-N"); 0 when not an offset.
        /// </summary>
        public static int ValidateDateFieldDefaultValue(string value) {
            int days;
            return int.TryParse(value.Trim().TrimStart('+'), out days) ? days : 0;
        }
    }
}

namespace SelraNia.Common.Logging {
    public static class Log {
        public static ILog GetLog() {
            return LogManager.GetLogger(typeof(Log));
        }
    }
}

namespace SelraNia.Common.EmailGateway {
    public enum GatewayAction {
        Respond,
        Comment,
        Complete,
        Reject
    }

    /// <summary>
    /// A gateway session carried by a reply: {SelraNia:Action:UserId:ItemId}.
    /// </summary>
    public class GatewaySession {
        private const string marker = "{SelraNia:";

        public long UserId { get; private set; }
        public long ItemId { get; private set; }
        public GatewayAction Action { get; private set; }

        /// <summary>
        /// The session in the text; null where it holds none.
        /// </summary>
        /// <exception cref="ArgumentException">The text holds a malformed session.</exception>
        public static GatewaySession Parse(string text) {
            int start = text == null ? -1 : text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start == -1) return null;
            int end = text.IndexOf('}', start);
            string[] parts = end == -1 ? new string[0] : text.Substring(start + marker.Length, end - start - marker.Length).Split(':');
            GatewayAction action;
            long userId, itemId;
            if (parts.Length != 3 || !Enum.TryParse(parts[0].Trim(), true, out action) || !long.TryParse(parts[1], out userId) || !long.TryParse(parts[2], out itemId) || itemId <= 0)
                throw new ArgumentException(string.Format("Malformed session in '{0}'.", text), "text");
            return new GatewaySession { Action = action, UserId = userId, ItemId = itemId };
        }

        public override string ToString() {
            return string.Format("{0}{1}:{2}:{3}}}", marker, Action, UserId, ItemId);
        }
    }
}

namespace SelraNia.Server.ConfigurationLibrary.ConfigurationHelpers {
    /// <summary>
    /// Protects a configuration file's section with the framework's protected configuration.
    /// </summary>
    public static class ConfigProtector {
        public static void Protect(string path, string section) {
            Configuration config = Open(path);
            ConfigurationSection s = config.GetSection(section);
            if (s.SectionInformation.IsProtected) return;
            s.SectionInformation.ProtectSection(null);
            config.Save();
        }

        public static void Unprotect(string path, string section) {
            Configuration config = Open(path);
            ConfigurationSection s = config.GetSection(section);
            if (!s.SectionInformation.IsProtected) return;
            s.SectionInformation.UnprotectSection();
            config.Save();
        }

        private static Configuration Open(string path) {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }
    }
}
