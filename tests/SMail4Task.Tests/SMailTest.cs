/*
 * Tests the SMail MSBuild task by running real dotnet msbuild child processes against a
 * netDumbster SMTP server on loopback at a random port, then checking what that server received.
 * Each test gets its own server and temporary directory, and Dispose removes both. MSBuild passes
 * the task assembly path and the server port to the child as properties. Project writes a small
 * Mail.proj whose SMail call reads $(Server). GeneratesCommandLine checks the argument string
 * directly through a subclass, with no process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Build.Utilities;
using netDumbster.smtp;
using Xunit;

namespace SMail4Task.Tests
{
    public class SMailTest : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output directory; the example project and the stubs folder
        /// are found from here.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string Stubs = Path.Combine(Root, "stubs");
        /// <summary>
        /// xUnit makes a new instance per test, so each test starts with an empty ReceivedEmail
        /// list.
        /// </summary>
        readonly SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        // dotnet msbuild を子プロセスで実行し、終了コードとログを返す
        (int, string) MSBuild(string project, string variable = "SMAIL4_HOME", string value = null)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string a in new[] { "msbuild", project, "-v:n", "-p:SMail4TaskAssembly=" + typeof(SMail).Assembly.Location, "-p:Server=localhost:" + server.Configuration.Port })
            {
                psi.ArgumentList.Add(a);
            }
            // Dropping any inherited SMAIL4_HOME means that when variable is null, only the
            // project property can supply the location.
            psi.Environment.Remove("SMAIL4_HOME");
            if (variable != null)
            {
                // With the default arguments, SMAIL4_HOME points at stubs; for "PATH" the caller
                // passes the full new PATH value.
                psi.Environment[variable] = value ?? Stubs;
            }
            using var p = Process.Start(psi);
            // Stdout is read to the end before WaitForExit, so a full pipe buffer cannot block the
            // child.
            string log = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, log);
        }

        // SMail タスクを呼ぶだけのプロジェクトを一時フォルダに書く
        string Project(string attributes, string properties = "")
        {
            string path = Path.Combine(dir, "Mail.proj");
            // Doubled quotes are literal quotes in this verbatim string; properties goes inside
            // PropertyGroup and attributes is appended to the SMail element.
            File.WriteAllText(path, $@"<Project>
  <PropertyGroup>{properties}</PropertyGroup>
  <UsingTask TaskName=""SMail4Task.SMail"" AssemblyFile=""{typeof(SMail).Assembly.Location}"" />
  <Target Name=""Build"">
    <SMail Server=""$(Server)"" To=""to@example.com"" From=""from@example.com"" {attributes} />
  </Target>
</Project>");
            return path;
        }

        [Fact]
        public void SendsMailFromExample()
        {
            var (code, log) = MSBuild(Path.Combine(Root, "example", "SendMail.proj"));

            // The build log is the failure message, so a failing assert shows the msbuild output.
            Assert.True(code == 0, log);
            var mail = Assert.Single(server.ReceivedEmail);
            Assert.Equal("build@example.com", mail.FromAddress.Address);
            Assert.Equal(new[] { "dev1@example.com", "dev2@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal("Build done", mail.Subject);
            Assert.Contains("The build finished.", mail.MessageParts[0].BodyData);
            Assert.Contains("filename=\"SendMail.proj\"", mail.Data);
        }

        [Fact]
        public void ReadsFileInWorkingDirectoryAndFailsWithSmail()
        {
            string work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
            // body.txt is relative and read from work. The first run has no file there, so the
            // build fails with ERR-0002 and sends nothing.
            string project = Project($@"File=""body.txt"" WorkingDirectory=""{work}""");

            var (code, log) = MSBuild(project);
            Assert.NotEqual(0, code);
            Assert.Contains("ERR-0002:", log);
            Assert.Equal(0, server.ReceivedEmailCount);

            File.WriteAllText(Path.Combine(work, "body.txt"), "body from file");
            (code, log) = MSBuild(project);
            Assert.True(code == 0, log);
            Assert.Contains("body from file", Assert.Single(server.ReceivedEmail).MessageParts[0].BodyData);
        }

        [Theory]
        [InlineData(true, null)]
        [InlineData(false, "SMAIL4_HOME")]
        [InlineData(false, "PATH")]
        public void FindsSmailExe(bool property, string variable)
        {
            // Stubs goes first in PATH so it is searched before the inherited entries.
            string path = variable == "PATH" ? Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") : null;
            var (code, log) = MSBuild(Project(@"Text=""hi""", property ? $"<SMAIL4_HOME>{Stubs}</SMAIL4_HOME>" : ""), variable, path);

            Assert.True(code == 0, log);
            Assert.Equal(1, server.ReceivedEmailCount);
        }

        /// <summary>
        /// Exposes the protected GenerateCommandLineCommands so the argument string can be checked
        /// without running a process.
        /// </summary>
        class CommandLine : SMail
        {
            public string Generate()
            {
                return GenerateCommandLineCommands();
            }
        }

        [Fact]
        public void GeneratesCommandLine()
        {
            string Line(Action<CommandLine> set)
            {
                var task = new CommandLine { Server = "mail", To = new[] { new TaskItem("a"), new TaskItem("b") } };
                set(task);
                return task.Generate();
            }

            // Attachments and To are joined with commas, and To is quoted. MessageId "AUTO" and
            // ReplyTo "Auto" give a bare -m and -r.
            Assert.Equal("-d -t -i -S -p1 -L -l -m -hmail -r -a1,2 \"a,b\"", Line(t =>
            {
                t.Debug = t.NtTzAdjustment = t.Information = t.Silent = t.Ssl = t.StartTls = true;
                t.Priority = 1;
                t.MessageId = "AUTO";
                t.ReplyTo = "Auto";
                t.Attachments = new[] { new TaskItem("1"), new TaskItem("2") };
            }));
            Assert.Equal("-p9 -mid -hmail -rr \"a,b\"", Line(t => { t.Priority = 9; t.MessageId = "id"; t.ReplyTo = "r"; }));
            // Priority 0 and 10 add no -p switch, while 1 and 9 do.
            Assert.Equal("-hmail \"a,b\"", Line(t => t.Priority = 0));
            Assert.Equal("-hmail \"a,b\"", Line(t => t.Priority = 10));
        }
    }
}
