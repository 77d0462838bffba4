/*
 * Tests of SimpleMailbox against the local POP3 server. One test lists the messages, fetches each
 * with its addresses, body and attachments, deletes one, and reconnects after a disconnect. The
 * other checks that a configuration without Email is refused. The mailbox is built from
 * mailbox.config in the directory TestGateway.Mailbox returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Mailbox;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class Pop3Tests
    {
        [Fact]
        public void MailboxReadsDeletesAndReconnects()
        {
            TestGateway.Deliver(
                TestGateway.Mail("Dana Levi <dana@example.com>", "First", "<p>One</p>", "gateway@example.com, Avi <avi@example.com>", "noa@example.com", ("a.txt", TestGateway.Bytes("alpha"))),
                TestGateway.Mail("ron@example.com", "Second", "<p>Two</p>", files: ("b.pdf", new byte[] { 0, 1, 2, 255 })));
            var mailbox = new SimpleMailbox(Path.Combine(TestGateway.Mailbox(), "mailbox.config"));

            // The messages are sorted by subject, since the server's listing order is not under
            // test.
            var infos = mailbox.Protocol.ReadMessages().OrderBy(x => x.Subject).ToList();
            Assert.Equal(new[] { "First", "Second" }, infos.Select(x => x.Subject));
            // ReadMessage fetches the whole message for an entry from ReadMessages, and its Uid is
            // that entry's ID.
            EmailMessage first = mailbox.Protocol.ReadMessage(infos[0]);
            EmailMessage second = mailbox.Protocol.ReadMessage(infos[1]);
            Assert.Equal(infos[0].ID, first.Uid);
            // The display name is kept and the address is shown in square brackets; To and CC
            // compare just the addresses.
            Assert.Equal("Dana Levi [dana@example.com]", first.From.ToString());
            Assert.Equal(new[] { "gateway@example.com", "avi@example.com" }, first.To.Select(x => x.Email));
            Assert.Equal("noa@example.com", Assert.Single(first.CC).Email);
            Assert.Contains("<p>One</p>", first.Body);
            Assert.Equal(("a.txt", "alpha"), (first.Attachments[0].Name, Encoding.UTF8.GetString(first.Attachments[0].Data)));
            Assert.Equal("ron@example.com", second.From.Email);
            Assert.Contains("<p>Two</p>", second.Body);
            // The bytes 0 and 255 check that a binary attachment comes back unchanged.
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, Assert.Single(second.Attachments).Data);

            // A POP3 deletion takes effect only when the session closes, so the test disconnects
            // before reading again; ReadMessages then reconnects on its own.
            mailbox.Protocol.DeleteMessage(infos[0]);
            mailbox.Protocol.Disconnect();
            Assert.False(mailbox.Protocol.Connected);
            Assert.Equal("Second", Assert.Single(mailbox.Protocol.ReadMessages()).Subject);
            Assert.True(mailbox.Protocol.Connected);
        }

        [Fact]
        public void MailboxWithoutEmailIsRefused()
        {
            var ex = Assert.Throws<ArgumentException>(() => new SimpleMailbox(Path.Combine(TestGateway.Mailbox(("Email", null)), "mailbox.config")));

            Assert.Equal("Email", ex.ParamName);
        }
    }
}
