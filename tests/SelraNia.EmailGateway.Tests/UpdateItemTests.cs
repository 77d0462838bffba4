/*
 * Each test runs the gateway once on replies that carry a {SelraNia:Action:11:id} marker in the
 * subject or the body, then checks the Store: the activities, attachments, statuses, changes and
 * distribution events for user 11 and item 2000. Comment, Respond, Complete and Reject are each
 * checked. Failed replies stay in the mailbox, and replies dropped under ValidateSender leave the
 * mailbox empty.
 */
using System;
using System.Globalization;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class UpdateItemTests
    {
        [Fact]
        public void CommentAddsActivityAndAttachmentsAndStartsTheItem()
        {
            // The marker is in the body, and only photo.pdf of the two attachments is expected to
            // be kept.
            TestGateway.Run(new[] { TestGateway.Mail("avi@example.com", "Re: Printer", "<p>I will fix it today</p>{SelraNia:Comment:11:2000}",
                files: new[] { ("photo.pdf", new byte[] { 7 }), ("tool.exe", new byte[] { 8 }) }) });

            Activity activity = Assert.Single(Store.Activities);
            Assert.Equal((2000L, ActivityTypeEnum.Comment), (activity.DocID, activity.Type));
            // Text is the plain text of the HTML, starting with a line break, while Html keeps the
            // markup.
            Assert.StartsWith("I will fix it today\r\n", activity.Text);
            Assert.Contains("<p>I will fix it today</p>", activity.Html);
            Doc item = Store.Docs[2000];
            Assert.Equal("photo.pdf", Assert.Single(item.Attachments).Name);
            Assert.Equal(StatusEnum.InProcess, item.UserStatus(11));
            DistributionEvent e = Assert.Single(Store.Events);
            // A single Reply event on item 2000 goes to user 11 only.
            Assert.Equal((2000L, DistributionEventTypeEnum.Reply, 11L), (e.ItemID, e.Type, Assert.Single(e.Users)));
            Assert.Empty(TestGateway.Mails());
        }

        [Fact]
        public void RespondAttachesTheBodyAndCutsTheText()
        {
            TestGateway.Run(new[] { TestGateway.Mail("avi@example.com", "Re: Printer {SelraNia:Respond:11:2000}", "<p>The toner was empty</p>") },
                ("ResponseLength", "10"));

            // With ResponseLength 10, "The toner was empty" is cut to "The toner " plus "...", and
            // then a blank line and "(Sent by e-mail)" are added. Text and Html hold the same
            // result.
            string expected = "The toner ...\r\n\r\n(Sent by e-mail)";
            Activity activity = Assert.Single(Store.Activities);
            Assert.Equal((expected, expected), (activity.Text, activity.Html));
            Attachment body = Assert.Single(Store.Docs[2000].Attachments);
            // The full body is kept as an .htm file named after the sender and today's en-US short
            // date, with slashes turned into underscores, such as M_d_yyyy.
            Assert.Equal("avi@example.com - " + DateTime.Today.ToString("d", new CultureInfo("en-US")).Replace('/', '_') + ".htm", body.Name);
            Assert.Contains("The toner was empty", System.Text.Encoding.UTF8.GetString(body.Data));
            Assert.Equal(DistributionEventTypeEnum.Reply, Assert.Single(Store.Events).Type);
        }

        [Theory]
        [InlineData("Complete", StatusEnum.Completed)]
        [InlineData("Reject", StatusEnum.Rejected)]
        public void CompleteAndRejectFinalizeTheItem(string action, StatusEnum status)
        {
            TestGateway.Run(new[] { TestGateway.Mail("avi@example.com", "Re: Printer {SelraNia:" + action + ":11:2000}", "<p>Done</p>") });

            Assert.Equal(status, Store.Docs[2000].Status);
            Assert.Contains(string.Format("Item #2000 {0}: Done", status), Store.Changes);
            DistributionEvent e = Assert.Single(Store.Events);
            // Complete and Reject both raise a Completed event, and the previous status is
            // NotStarted.
            Assert.Equal((DistributionEventTypeEnum.Completed, StatusEnum.NotStarted), (e.Type, e.PreviousStatus));
            Assert.Empty(TestGateway.Mails());
        }

        [Fact]
        public void WrongRepliesChangeNothing()
        {
            // A finalized or unknown item fails and is retried.
            TestGateway.Run(new[] {
                TestGateway.Mail("avi@example.com", "{SelraNia:Complete:11:2001}", "<p>a</p>"),
                TestGateway.Mail("avi@example.com", "{SelraNia:Reject:11:2001}", "<p>b</p>"),
                TestGateway.Mail("avi@example.com", "{SelraNia:Comment:11:9999}", "<p>c</p>") });

            Assert.Equal(StatusEnum.Completed, Store.Docs[2001].Status);
            Assert.Empty(Store.Activities);
            Assert.Empty(Store.Events);
            // All three mails fail and stay in the mailbox for a retry: item 2001 is already final
            // and item 9999 is unknown.
            Assert.Equal(3, TestGateway.Mails().Length);

            // With ValidateSender, another sender's reply, like a malformed session, is dropped.
            TestGateway.Deliver(
                TestGateway.Mail("ron@example.com", "{SelraNia:Comment:11:2000}", "<p>d</p>"),
                TestGateway.Mail("avi@example.com", "{SelraNia:Fix:11:2000}", "<p>e</p>"));
            // Deliver empties the mailbox first, so only the two new mails are read. Ron is not
            // the sender the check accepts, and Fix is not a known action, so both mails are
            // dropped without changes.
            TestGateway.Task(TestGateway.Mailbox(), validateSender: true).Run();

            Assert.Empty(Store.Activities);
            Assert.Empty(Store.Events);
            Assert.Empty(TestGateway.Mails());
        }
    }
}
