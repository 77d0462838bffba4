/*
 * End-to-end tests of turning mail into tasks. Each test delivers mails and runs a gateway task
 * over a mailbox whose settings are given as key and value pairs. It then checks the created
 * tasks, the events and alerts in Store, and the mails still in the mailbox, which are the ones
 * kept for another try.
 */
using System;
using System.Linq;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.EmailGateway.Logic.Tasks;
using SelraNia.Server;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class CreateItemTests
    {
        [Fact]
        public void MailBecomesATask()
        {
            // The parameters file sets template 501, field 101, a To user, a Cc user given by bare
            // name, and the due date.
            TestGateway.Run(new[] { TestGateway.Mail("Dana Levi <dana@example.com>", "Order 42", "<html><body><p>Please deliver</p></body></html>",
                "gateway@example.com, avi@example.com", "noa@example.com",
                ("params.csv", TestGateway.Bytes("templateid=501;101=ACME Ltd;to=ron@example.com;cc=dana;duedate=12/25/2030")),
                ("report.pdf", new byte[] { 37, 80, 68, 70 })) });

            Doc task = Assert.Single(TestGateway.Created());
            Assert.Equal(501, task.TemplateID);
            // The sender is appended in parentheses: the display name, then the address in square
            // brackets.
            Assert.Equal("Order 42 (from Dana Levi [dana@example.com])", task.Subject);
            // The description opens with a From paragraph and then the body's content, both in a
            // div inside html; only the start is compared.
            Assert.StartsWith("<html><div><p>From Dana Levi [dana@example.com]:</p><p>Please deliver</p></div></html>", task.DescriptionHtml);
            Assert.Equal(13, task.From);
            Assert.Equal(new long[] { 12, 14, 11 }, task.Recipients);
            Assert.Equal(new long[] { 10, 12 }, task.Viewers);
            // 12/25/2030 is read month first, as 25 can only be the day.
            Assert.Equal(new DateTime(2030, 12, 25), task.Details.DatePlannedComplete.Date);
            Assert.Equal("ACME Ltd", task.CustomFields.Single(x => x.FieldID == 101).StringValue);
            // Only the PDF is attached; the parameters file is kept only by the draft in
            // CsvParameters, where a value is invalid.
            Attachment file = Assert.Single(task.Attachments);
            Assert.Equal("report.pdf", file.Name);
            Assert.Equal(new byte[] { 37, 80, 68, 70 }, file.Data);
            Assert.Equal(DistributionEventTypeEnum.Created, Assert.Single(Store.Events).Type);
            Assert.Equal(new long[] { 13 }, task.ReadBy);
            Assert.Empty(TestGateway.Mails());
        }

        [Fact]
        public void CsvParameters()
        {
            // An invalid value makes a draft; an unknown user alerts the sender and the mail is retried.
            TestGateway.Run(new[] {
                TestGateway.Mail("dana@example.com", "Bad amount", "<p>x</p>", files: ("params.csv", TestGateway.Bytes("templateid=501;102=abc"))),
                TestGateway.Mail("dana@example.com", "Bad user", "<p>y</p>", files: ("params.csv", TestGateway.Bytes("to=nobody@example.com"))) });

            Doc draft = Assert.Single(TestGateway.Created());
            Assert.True(draft.Details.SaveAsDraft);
            Assert.StartsWith("Invalid input parameters", draft.DescriptionHtml);
            Assert.Equal("params.csv", Assert.Single(draft.Attachments).Name);
            Assert.Equal("dana@example.com", Assert.Single(Store.Alerts).To);
            Assert.Single(TestGateway.Mails());

            // The mailbox's ExternalParametersCSV stands for the parameters attachment.
            TestGateway.Run(new[] { TestGateway.Mail("dana@example.com", "Order", "<p>z</p>", files: ("report.pdf", new byte[] { 1 })) },
                ("ExternalParametersCSV", "templateid=501;101=From the mailbox"));

            Doc task = Assert.Single(TestGateway.Created());
            Assert.Equal(501, task.TemplateID);
            Assert.Equal("From the mailbox", task.CustomFields.Single(x => x.FieldID == 101).StringValue);

            // The parameters' To users join the mailbox's RecipientsIds for their own mail only.
            TestGateway.Deliver(TestGateway.Mail("dana@example.com", "First", "<p>1</p>", files: ("params.csv", TestGateway.Bytes("to=ron"))));
            // One IGatewayTask runs both mails, so To users carried over from the first run would
            // show in the second task's recipients.
            IGatewayTask gateway = TestGateway.Task(TestGateway.Mailbox(("RecipientsIds", "11")));
            gateway.Run();
            TestGateway.Deliver(TestGateway.Mail("dana@example.com", "Second", "<p>2</p>"));
            gateway.Run();

            Assert.Equal(new long[] { 11, 14 }, TestGateway.Created().Single(x => x.Subject.StartsWith("First")).Recipients);
            Assert.Equal(new long[] { 11 }, TestGateway.Created().Single(x => x.Subject.StartsWith("Second")).Recipients);
        }

        [Fact]
        public void ParseForFieldsFillsFieldsFromSubjectAndBody()
        {
            // A mail without the start leaves the field as it was.
            TestGateway.Run(new[] { TestGateway.Mail("dana@example.com", "Customer: ACME; order", "<p>Amount: 1234</p>"), TestGateway.Mail("dana@example.com", "Order 7; urgent", "<p>x</p>") },
                ("NumberOfParseForFields", "2"),
                ("Parse1FieldID", "101"), ("Parse1Start", "Customer: "), ("Parse1End", ";"),
                ("Parse2FieldID", "102"), ("Parse2Start", "Amount:"), ("Parse2End", "</p>"), ("Parse2From", "Body"));

            Doc task = TestGateway.Created().Single(x => x.Subject.StartsWith("Customer"));
            Assert.Equal("ACME", task.CustomFields.Single(x => x.FieldID == 101).StringValue);
            Assert.Equal(1234, task.CustomFields.Single(x => x.FieldID == 102).FloatValue);
            Assert.Equal("", TestGateway.Created().Single(x => x.Subject.StartsWith("Order")).CustomFields.Single(x => x.FieldID == 101).StringValue);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(-2)]
        [InlineData(-3)]
        [InlineData(103)]
        public void SenderFieldIdPlacesTheSender(long senderFieldId)
        {
            // -1 makes user 10 the creator instead of 13, -2 adds user 10 to the recipients, and
            // -3 adds it to the viewers. 103 writes the sender's address into field 103, which
            // stays empty for the other values.
            TestGateway.Run(new[] { TestGateway.Mail("dana@example.com", "Sender", "<p>s</p>") }, ("SenderFieldId", senderFieldId.ToString()));

            Doc task = Assert.Single(TestGateway.Created());
            Assert.Equal(senderFieldId == -1 ? 10 : 13, task.From);
            Assert.Equal(senderFieldId == -2, task.Recipients.Contains(10));
            Assert.Equal(senderFieldId == -3, task.Viewers.Contains(10));
            Assert.Equal(senderFieldId == 103 ? "dana@example.com" : "", task.CustomFields.Single(x => x.FieldID == 103).StringValue);
        }

        /// <summary>
        /// Rows four and five differ only by sender: one gets template 501 and creator 12, the
        /// other template 500 and creator 14. In row three both entries end in 10, as in row two,
        /// and the first one listed is used.
        /// </summary>
        [Theory]
        [InlineData("TemplateCreatedBy", "[500,11{13,14}]", "103", "dana@example.com", 500, 11)]
        [InlineData("TemplateCreatedByDelegate", "[501,12,10]", "-1", "ron@example.com", 501, 12)]
        [InlineData("TemplateCreatedByDelegate", "[501,12,10];[500,11,10]", "-1", "ron@example.com", 501, 12)]
        [InlineData("TemplateCreatedByDelegate", "[501,12,20]", "-1", "avi@example.com", 501, 12)]
        [InlineData("TemplateCreatedByDelegate", "[501,12,20]", "-1", "ron@example.com", 500, 14)]
        public void TemplateCreatedByReplacesTheCreator(string key, string value, string senderFieldId, string sender, long template, long from)
        {
            TestGateway.Run(new[] { TestGateway.Mail(sender, "Created by", "<p>c</p>") }, (key, value), ("SenderFieldId", senderFieldId));

            Doc task = Assert.Single(TestGateway.Created());
            Assert.Equal((template, from), (task.TemplateID, task.From));
        }

        [Fact]
        public void SubjectIgnoreCreatesNothingAndRetries()
        {
            // The list ends in a comma, yet the second mail is still created, so the empty last
            // entry matches no subject. The first subject holds Auto:, so it is skipped and stays
            // in the mailbox.
            TestGateway.Run(new[] { TestGateway.Mail("dana@example.com", "Auto: out of office", "<p>a</p>"), TestGateway.Mail("dana@example.com", "Real one", "<p>b</p>") },
                ("SubjectIgnore", "Out of office,Auto:,"));

            // Without a display name, the suffix holds just the address, with no brackets.
            Assert.Equal("Real one (from dana@example.com)", Assert.Single(TestGateway.Created()).Subject);
            Assert.Single(TestGateway.Mails());
        }

        [Fact]
        public void ContosoSubjectFromTheDnisAndAniTags()
        {
            // With CustomerName set, the subject becomes three parts taken from the DNIS and ANI
            // tags and joined by ' - '; the rest of the subject text is dropped. A missing tag
            // leaves its part empty, so the mail with no tags gives ' -  - '.
            TestGateway.Run(new[] { TestGateway.Mail("dana@example.com", "Call [DNIS=03106][ANI=0501234567]", "<p>1</p>"),
                TestGateway.Mail("dana@example.com", "[DNIS=03107]", "<p>2</p>"), TestGateway.Mail("dana@example.com", "Hi", "<p>3</p>") },
                ("CustomerName", "Contoso"));

            // Ordinal sorting makes the check independent of the order the tasks were created in.
            Assert.Equal(new[] { " -  - ", "031 - עסקית - ", "031 - פרטית - 0501234567" }, TestGateway.Created().Select(x => x.Subject).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Empty(TestGateway.Mails());
        }
    }
}
