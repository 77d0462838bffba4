/*
 * Tests of what the gateway does when handling fails. A mail that keeps failing is retried up to a
 * limit, then reported and saved to disk. Failed update replies alert the people concerned, and a
 * mailbox whose server is down alerts the administrator address once. Runs are made one at a time
 * on a single IGatewayTask, so the state can be checked between them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SelraNia.Common.Entities;
using SelraNia.EmailGateway.Logic.Tasks;
using SelraNia.Server;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class FailureTests
    {
        [Fact]
        public void FailedMailIsRetriedThenSavedAsBadItem()
        {
            TestGateway.Deliver(TestGateway.Mail("dana@example.com", "Broken order", "<p>b</p>", files: ("report.pdf", new byte[] { 5 })));
            // The mailbox default type 999 is one that doesn't exist, so every run fails on this
            // mail.
            IGatewayTask task = TestGateway.Task(TestGateway.Mailbox(("DefaultTypeId", "999")));
            task.Run();
            task.Run();

            // After two failed runs, nothing is reported yet and the mail is still there.
            Assert.Empty(Store.Alerts);
            Assert.Single(TestGateway.Mails());

            task.Run();

            // The third run gives up: two alerts go to the administrator address, the first
            // carrying the error and the mail's attachment. The mail is then saved and removed.
            Assert.Equal(2, Store.Alerts.Count);
            AlertDetails failure = Store.Alerts[0];
            Assert.Equal(("gateway@example.com", "admin@example.com", "SelraNia ProcessBridge Error"), (failure.From, failure.To, failure.Subject));
            Assert.Contains("Type #999 doesn't exist.", failure.Body);
            Assert.Equal("report.pdf", Assert.Single(failure.Attachments).Name);
            Assert.Equal("admin@example.com", Store.Alerts[1].To);
            Assert.Contains("I don't know who you are", Store.Alerts[1].Body);
            // The newest matching file is taken because the Bad Items folder can hold files from
            // earlier runs with the same subject.
            string saved = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Bad Items"), "Broken order (*").OrderBy(File.GetLastWriteTime).Last();
            Assert.Contains("Subject: Broken order", File.ReadAllText(saved));
            Assert.Empty(TestGateway.Mails());
        }

        [Fact]
        public void UpdateMailboxAlertsTheSenderOrTheCreator()
        {
            TestGateway.Deliver(
                TestGateway.Mail("avi@example.com", "{SelraNia:Comment:11:9999}", "<p>a</p>"),
                TestGateway.Mail("avi@example.com", "{SelraNia:Complete:11:2001}", "<p>b</p>"));
            // With the default user and type cleared, two runs reach the failure limit of two set
            // here.
            IGatewayTask task = TestGateway.Task(TestGateway.Mailbox(("DefaultUserId", null), ("DefaultTypeId", null)), maxFailures: 2);
            task.Run();
            task.Run();

            // The reply about item 9999 alerts its sender. The reply about item 2001 alerts the
            // item's creator in the sender's name, attaching the reply as a text file whose name
            // has the session's colons turned into underscores.
            AlertDetails sender = Store.Alerts.Single(x => x.To == "avi@example.com");
            Assert.Equal("admin@example.com", sender.From);
            Assert.Contains("I don't know who you are", sender.Body);
            AlertDetails creator = Store.Alerts.Single(x => x.To == "dana@example.com");
            Assert.Equal("avi@example.com", creator.From);
            Assert.Contains("The problem is: $Message$", creator.Body);
            Assert.Equal("{SelraNia_Complete_11_2001}.txt", Assert.Single(creator.Attachments).Name);
            Assert.Equal(2, Store.Alerts.Count(x => x.To == "admin@example.com"));
            Assert.Empty(TestGateway.Mails());
        }

        [Fact]
        public void UnreachableMailboxAlertsOnceAndReadsAgainWhenBack()
        {
            try
            {
                // With the local POP3 server stopped, every read fails, yet two failed runs must
                // give only one alert.
                Pop3Server("stop");
                IGatewayTask task = TestGateway.Task(TestGateway.Mailbox());
                task.Run();
                task.Run();

                AlertDetails alert = Assert.Single(Store.Alerts);
                Assert.Equal("admin@example.com", alert.To);
                Assert.StartsWith("Failed to retreive messages from '127.0.0.1:10110'.", alert.Body);

                Pop3Server("start");
                TestGateway.Deliver(TestGateway.Mail("dana@example.com", "Back again", "<p>c</p>"));
                task.Run();

                Assert.Single(TestGateway.Created());
                Assert.Single(Store.Alerts);
            }
            finally
            {
                // The server is started again even if an assertion fails, so later tests can still
                // reach it.
                Pop3Server("start");
            }
        }

        /// <summary>
        /// Waits for the script to exit, so the server has stopped or started before the test goes
        /// on.
        /// </summary>
        private static void Pop3Server(string command)
        {
            using (Process process = Process.Start("bash", Path.Combine(TestGateway.Root, "scripts/pop3-server.sh") + " " + command))
            {
                process.WaitForExit();
            }
        }
    }
}
