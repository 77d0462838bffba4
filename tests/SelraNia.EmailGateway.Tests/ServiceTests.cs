/*
 * Runs the built gateway as a separate dotnet process and checks its console output end to end.
 * The build is copied to a fresh temporary folder with the test plugin, and its settings are
 * patched. The mailbox is emptied before start and one mail is delivered after startup. Once that
 * mail leaves new/, the process gets SIGTERM, and the captured output is checked for plugin
 * loading, the task it created and its stop message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace SelraNia.EmailGateway.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ProgramTurnsADeliveredMailIntoATask()
        {
            // The built program, in a folder of its own with the test plugin and test settings.
            var tfm = new DirectoryInfo(AppContext.BaseDirectory);
            // Reuses the last two folder names of the test's own output path, so the service build
            // is read from the matching configuration and framework folders.
            string built = Path.Combine(TestGateway.Root, "src/Service/bin", tfm.Parent.Name, tfm.Name);
            // A unique folder keeps runs apart, since File.Copy throws when a target already
            // exists.
            string dir = Path.Combine(Path.GetTempPath(), "gateway-service-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(dir, Path.GetFileName(typeof(TestPlugin).Assembly.Location)));
            // WrongPlugin is an unknown name, which produces the 'Wrong plugin name' line asserted
            // below.
            TestGateway.Patch(Path.Combine(dir, "SelraNia.EmailGateway.dll.config"), ("TimerInterval", "1"), ("ServerPlugins", "SelraNia.EmailGateway.Tests.TestPlugin,WrongPlugin"));
            TestGateway.Patch(Path.Combine(dir, "Mailboxes/support.config"), ("DelayInSeconds", "2"));
            // With no mails, Deliver only empties the mailbox, so the program starts on an empty
            // mailbox.
            TestGateway.Deliver();

            var output = new StringBuilder();
            var start = new ProcessStartInfo("dotnet", "SelraNia.EmailGateway.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // The handler runs on another thread, so appends and the final read in Text share
                // a lock on the builder.
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                Thread.Sleep(1500);
                TestGateway.Deliver(TestGateway.Mail("dana@example.com", "Hello from the service test", "<p>Hi</p>"));
                // Stopped while the run that took the mail waits DelayInSeconds: the run ends first.
                for (int i = 0; i < 300 && Directory.GetFiles(Path.Combine(TestGateway.Maildir, "new")).Length > 0; i++)
                {
                    // Polls up to 300 times at 100 ms, about 30 seconds, until new/ is empty,
                    // meaning the gateway has taken the mail.
                    Thread.Sleep(100);
                }
                // Sends SIGTERM rather than killing the process, so the program can print 'Gateway
                // stopped.'; this needs a Unix kill command.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                Assert.True(process.WaitForExit(10000));
            }

            string text = Text(output);
            Assert.Contains("TestPlugin loaded", text);
            Assert.Contains("Wrong plugin name: 'WrongPlugin'.", text);
            Assert.Matches(@"SelraNia.Server - Task #\d+ created: \{""Subject"":""Hello from the service test \(from dana@example.com\)""", text);
            Assert.Contains("Gateway stopped.", text);
            // Mails counts both new/ and cur/, so an empty result means the processed mail was
            // removed from the server.
            Assert.Empty(TestGateway.Mails());
        }

        private static string Text(StringBuilder output)
        {
            lock (output)
            {
                return output.ToString();
            }
        }
    }
}
