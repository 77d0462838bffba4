using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MimeKit;
using SelraNia.Common.Entities;
using SelraNia.EmailGateway.Logic.Tasks;
using SelraNia.Server;
using SelraNia.Server.Logic;
using Xunit;

// The tests share the local POP3 mailbox and the stand-in's store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.EmailGateway.Tests
{
    /// <summary>
    /// A plugin named in ServerPlugins of the test settings.
    /// </summary>
    public class TestPlugin : IABServerPlugIn
    {
        public void OnLoad()
        {
            Console.WriteLine("TestPlugin loaded");
        }

        public void OnUnload()
        {
        }
    }

    /// <summary>
    /// The local POP3 server's mailbox (scripts/pop3-server.sh), mailbox configs and the gateway as the program builds it.
    /// </summary>
    public static class TestGateway
    {
        /// <summary>
        /// POP3_DIR, when set, replaces the default server folder.
        /// </summary>
        public static readonly string Maildir = Path.Combine(Environment.GetEnvironmentVariable("POP3_DIR") ?? "/tmp/selrania-pop3", "home/gateway/Maildir");
        public static readonly string Root = FindRoot(new DirectoryInfo(AppContext.BaseDirectory));

        private static string FindRoot(DirectoryInfo dir)
        {
            // Walks up to the first folder holding README.md; with none up to the file system
            // root, Parent becomes null and the call throws.
            return File.Exists(Path.Combine(dir.FullName, "README.md")) ? dir.FullName : FindRoot(dir.Parent);
        }

        public static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// to and cc may each list several addresses, parsed by InternetAddressList.
        /// </summary>
        public static MimeMessage Mail(string from, string subject, string html, string to = "gateway@example.com", string cc = null, params (string Name, byte[] Data)[] files)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            message.To.AddRange(InternetAddressList.Parse(to));
            if (cc != null)
            {
                message.Cc.AddRange(InternetAddressList.Parse(cc));
            }
            message.Subject = subject;
            // The body has an HTML part only.
            var body = new BodyBuilder { HtmlBody = html };
            foreach (var file in files)
            {
                body.Attachments.Add(file.Name, file.Data);
            }
            message.Body = body.ToMessageBody();
            return message;
        }

        /// <summary>
        /// Empties the mailbox, then writes the mails into its new/ folder.
        /// </summary>
        public static void Deliver(params MimeMessage[] mails)
        {
            // Mails covers both new/ and cur/, so mails the server has already seen are cleared
            // too.
            foreach (string file in Mails())
            {
                File.Delete(file);
            }
            foreach (MimeMessage mail in mails)
            {
                // Guid names keep every delivered file unique.
                mail.WriteTo(Path.Combine(Maildir, "new", Guid.NewGuid().ToString("N")));
            }
        }

        public static string[] Mails()
        {
            // new/ holds unseen mails and cur/ seen ones; a mail in either still counts as in the
            // mailbox.
            return Directory.GetFiles(Path.Combine(Maildir, "new")).Concat(Directory.GetFiles(Path.Combine(Maildir, "cur"))).ToArray();
        }

        /// <summary>
        /// Sets (or, with null, removes) appSettings of a .config file.
        /// </summary>
        public static void Patch(string path, params (string Key, string Value)[] settings)
        {
            XDocument doc = XDocument.Load(path);
            XElement app = doc.Root.Element("appSettings");
            foreach (var setting in settings)
            {
                // Every entry with the key is removed first, so duplicates collapse into one; a
                // key not yet present is simply added.
                app.Elements("add").Where(x => (string)x.Attribute("key") == setting.Key).Remove();
                if (setting.Value != null)
                {
                    app.Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
                }
            }
            doc.Save(path);
        }

        /// <summary>
        /// A folder of its own holding the example mailbox config, changed by the settings.
        /// </summary>
        public static string Mailbox(params (string Key, string Value)[] settings)
        {
            // Each call gets its own folder, so no test sees another's mailbox settings.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gateway-" + Guid.NewGuid().ToString("N"))).FullName;
            string path = Path.Combine(dir, "mailbox.config");
            // Copied from the source tree, not the build output.
            File.Copy(Path.Combine(Root, "src/Service/Mailboxes/support.config"), path);
            Patch(path, settings);
            return dir;
        }

        /// <summary>
        /// The gateway task as the program creates and configures it from the test settings, on a mailbox folder.
        /// </summary>
        public static IGatewayTask Task(string mailboxes, bool validateSender = false, int maxFailures = 3)
        {
            GatewayOptions options = Program.ReadOptions();
            options.ConfigLocation = mailboxes;
            options.ValidateSender = validateSender;
            options.MaxFailures = maxFailures;
            // Single throws unless exactly one task is created; the folder holds one mailbox
            // config.
            return Program.CreateTasks(options).Single();
        }

        /// <summary>
        /// Delivers the mails, then runs the gateway once on the example mailbox changed by the settings.
        /// </summary>
        public static IGatewayTask Run(MimeMessage[] mails, params (string Key, string Value)[] settings)
        {
            Deliver(mails);
            IGatewayTask task = Task(Mailbox(settings));
            task.Run();
            return task;
        }

        /// <summary>
        /// Tasks that the gateway created in the stand-in.
        /// </summary>
        public static List<Doc> Created()
        {
            // Only docs with Details count, which sets created tasks apart from the store's preset
            // ones.
            return Store.Docs.Values.Where(x => x.Details != null).ToList();
        }
    }
}
