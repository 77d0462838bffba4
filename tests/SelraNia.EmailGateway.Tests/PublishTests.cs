/*
 * Tests of publishing. A mail with a link parameter and a Word attachment that names an existing
 * document updates that document from its parameters. Failed publishes leave the document
 * unchanged and keep their mails. Docx builds a zip holding only the custom properties part.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class PublishTests
    {
        /// <summary>
        /// A Word file whose custom property DocID names its document.
        /// </summary>
        private static byte[] Docx(long docID)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed.
                // ZipArchive writes its central directory on dispose, so ToArray comes only after
                // the inner using ends.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry("docProps/custom.xml").Open()))
                {
                    writer.Write("<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">"
                        + "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"2\" name=\"DocID\"><vt:lpwstr>" + docID + "</vt:lpwstr></property></Properties>");
                }
                return stream.ToArray();
            }
        }

        [Fact]
        public void MailPublishesTheActionDocument()
        {
            // The subject, date and users come from params.csv, and the document is found through
            // the attachment's DocID 3000.
            TestGateway.Run(new[] { TestGateway.Mail("noa@example.com", "Publish", "<p>p</p>", files: new[] {
                ("params.csv", TestGateway.Bytes("link=http://server/docs/3000;from=ron@example.com;to=dana;cc=support;subject=Board meeting (final);date=12/20/2026")),
                ("minutes.docx", Docx(3000)) }) },
                ("TemplateCreatedBy", "[502,10{14}]"));

            Doc doc = Store.Docs[3000];
            Assert.Equal(("Board meeting (final)", 10L), (doc.Subject, doc.From));
            Assert.Equal(new long[] { 11, 10 }, doc.Recipients);
            Assert.Equal(new long[] { 20 }, doc.Viewers);
            // The date 12/20/2026 goes into field 105, read month first.
            Assert.Equal(new DateTime(2026, 12, 20), doc.CustomFields.Single(x => x.FieldID == 105).DateValue);
            Assert.All(doc.ChildDocs, x => Assert.Equal((12L, StatusEnum.NotStarted), (x.From, x.Status)));
            Attachment link = doc.Attachments.Last();
            Assert.Equal(("http://server/docs/3000", AttachmentTypeEnum.DocLink), (link.Name, link.AttachType));
            Assert.Contains(Store.Changes, x => x.StartsWith("Document #3000 published"));
            Assert.Empty(TestGateway.Mails());
        }

        [Fact]
        public void FailedPublishIsRetriedAndAlertsAKnownCreator()
        {
            // Every link here is just x, so only a docx DocID can name a document. 9999 names
            // none, the second mail has no docx, and the third names 3000 but its date, soon,
            // can't be read.
            TestGateway.Run(new[] {
                TestGateway.Mail("noa@example.com", "Unknown document", "<p>a</p>", files: new[] { ("params.csv", TestGateway.Bytes("link=x")), ("a.docx", Docx(9999)) }),
                TestGateway.Mail("noa@example.com", "No document", "<p>b</p>", files: ("params.csv", TestGateway.Bytes("link=x"))),
                TestGateway.Mail("noa@example.com", "Bad date", "<p>c</p>", files: new[] { ("params.csv", TestGateway.Bytes("link=x;date=soon")), ("b.docx", Docx(3000)) }) });

            // Only the failure on existing document 3000 alerts; the alert goes to the sender,
            // quotes the subject and carries the docx.
            AlertDetails alert = Assert.Single(Store.Alerts);
            Assert.Equal(("gateway@example.com", "noa@example.com"), (alert.From, alert.To));
            Assert.Contains("'Bad date'", alert.Body);
            Assert.Equal("b.docx", Assert.Single(alert.Attachments).Name);
            // Document 3000 keeps its subject, and all three mails stay for another try.
            Assert.Equal("Board meeting", Store.Docs[3000].Subject);
            Assert.Equal(3, TestGateway.Mails().Length);
        }
    }
}
