/*
 * Unit checks of three helpers: EmailParser splitting an address list, ExceptionHelper's empty
 * check, and the alert subject and message texts that AlertFormatter builds for each alert target.
 */
using System;
using System.Linq;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Tools;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void EmailParserSplitsNamesAndAddresses()
        {
            var list = EmailParser.Parse("Levi, Dana <dana@example.com>, avi@example.com,Noa Katz <noa@example.com>", ',');

            Assert.Equal(new[] { "Levi, Dana <dana@example.com>", "avi@example.com", "Noa Katz <noa@example.com>" }, list);
            Assert.Throws<ArgumentNullException>(() => EmailParser.Parse(null, ','));
        }

        [Fact]
        public void EmptyCheckTakesAQuery()
        {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(Enumerable.Range(1, 2).Where(x => x > 1), "list");
            // Over 1 and 2, x > 1 leaves {2} and passes, while x > 2 leaves nothing and throws;
            // both are lazy queries, not collections.
            Assert.Throws<ArgumentException>(() => ExceptionHelper.ThrowIfArgumentNullOrEmpty(Enumerable.Range(1, 2).Where(x => x > 2), "list"));
        }

        [Theory]
        [InlineData("Admin", "You don't have permission", "I don't know who you are")]
        [InlineData("Sender", "You don't have permission", "I don't know who you are")]
        [InlineData("Creator", "matching types for document created", "The problem is: $Message$")]
        public void AlertTextsComeFromTheResources(string target, string subject, string message)
        {
            var info = new EmailInfo("1", "Broken printer");
            var alertTarget = Enum.Parse<AlertTarget>(target);

            Assert.Contains(subject, AlertFormatter.CreateSubject("link", null, info, alertTarget));
            // Admin and Sender get the same texts, while Creator's message, with null as the
            // second argument, still holds the literal $Message$ placeholder.
            Assert.Contains(message, AlertFormatter.CreateMessage("link", null, info, alertTarget));
        }
    }
}
