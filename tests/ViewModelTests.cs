/*
 * Tests drive the crash reporter's view models over report folders that Report.Describe builds in
 * the temp folder. The edit tests check validation notices, and the details tests check which
 * files are listed and how the dump's exception is summarised. The send tests share one
 * ReportServer, started lazily on a free loopback port. They wait on EndLoading, bounded at 30
 * seconds, before reading the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cer_component.viewmodels;
using CORE;
using Xunit;

namespace cer_component.tests
{
    public class EditAndDetailsTests
    {
        [Fact]
        public void SendShowsTheNoticeOfTheFirstFailedCheckAndSendsNothing()
        {
            var process = new Process(Report.Describe());
            var edit = new EditViewModel(process);
            var events = new List<BaseViewModel.EventType>();
            edit.EventRaised += (sender, type) => events.Add(type);

            edit.UserEmail = "someone@example.";
            edit.SendCommand.Execute(null);
            // A trailing dot after the domain makes the address fail the e-mail check.
            Assert.Equal("Please enter a valid e-mail address.", edit.NoticeWindowViewModel.Content);

            // The surrounding spaces are accepted, so the comment length becomes the first failing
            // check: 4001 is one past the 4000 limit.
            edit.UserEmail = " someone@example.com ";
            edit.UserComments = new string('x', 4001);
            edit.SendCommand.Execute(null);
            Assert.Equal("Comments may be at most 4000 characters long.", edit.NoticeWindowViewModel.Content);

            // Exactly one ShowNotice per failed send, and no other event, such as a loading one.
            Assert.Equal(new[] { BaseViewModel.EventType.ShowNotice, BaseViewModel.EventType.ShowNotice }, events.ToArray());
            // A null export shows neither attempt got as far as preparing the report.
            Assert.Null(process.GetExported());
        }

        // Details are shown as the program joins them: DetailsViewModel exists before
        // ShowDetailsCommand prepares the report; disposing EditViewModel waits for that.
        private static DetailsViewModel ShowDetails(string description)
        {
            var process = new Process(description);
            var details = new DetailsViewModel(process);
            var edit = new EditViewModel(process);
            edit.ShowDetailsCommand.Execute(null);
            edit.Dispose();
            return details;
        }

        [Fact]
        public void DetailsListTheExportedFilesInOrder()
        {
            var details = ShowDetails(Report.Describe());

            Assert.False(details.IsPreparingData);
            string folder = details.Folder.LocalPath;
            // The generated ReportInfo.xml comes first, then the DumpFile and ExtraFile in the
            // order the description names them.
            Assert.Equal(new[]
                {
                    Path.Combine(folder, "ReportInfo.xml") + " Report information",
                    Path.Combine(folder, "crash.dmp") + " Crash dump",
                    Path.Combine(folder, "log.txt") + " Additional file",
                },
                details.Files.Select(f => f.Name + " " + f.Value));
            Assert.True(details.Files.All(f => File.Exists(f.Name)));
        }

        [Fact]
        public void DetailsSummariseTheExceptionOfTheDump()
        {
            var details = ShowDetails(Report.Describe());

            // With an exception stream there is a summary. Skip(1) drops its first line, which is
            // the Time line.
            Assert.True(details.IsPreparingReportDetails);
            // The address 0x7ff600001a2b falls in render.dll's range (base 0x7ff600000000, size
            // 0x10000), so render.dll is named rather than example.exe. Addresses are padded to 16
            // hex digits, and parameter 0x10 shows as 10.
            Assert.Equal(new[]
                {
                    "Process: example.exe",
                    "Description: EXCEPTION_ACCESS_VIOLATION",
                    "Module: render.dll",
                    "Address: 0x00007ff600001a2b",
                    "Code: c0000005",
                    "Flags: 1",
                    "Parameters: 1, 10",
                },
                details.ReportDetails.Split('\n').Skip(1));
        }

        [Fact]
        public void DetailsAddTheManagedExceptionOfTheDescription()
        {
            var details = ShowDetails(Report.Describe(managedException: "<ManagedException TypeName='System.NullReferenceException' Module='Example.Core.dll' Address='0x1a2b'/>"));

            var lines = details.ReportDetails.Split('\n');
            // Index 3 follows Time, Process and Description; the managed module takes the place of
            // render.dll.
            Assert.Equal("Module: Example.Core.dll", lines[3]);
            // Skip(8) passes Time and the seven dump lines, so only the two managed lines are
            // appended.
            Assert.Equal(new[] { "Managed exception: System.NullReferenceException", "Managed address: 0x0000000000001a2b" }, lines.Skip(8));
        }

        [Fact]
        public void DetailsOfADumpWithoutExceptionGiveOnlyTheTime()
        {
            // The stream is typed as a thread list, so the dump carries no exception.
            var details = ShowDetails(Report.Describe(exceptionStream: false));

            Assert.False(details.IsPreparingReportDetails);
            Assert.StartsWith("Time: ", details.ReportDetails);
            // No line break means the Time line is all there is.
            Assert.DoesNotContain("\n", details.ReportDetails);
        }
    }

    public class SendTests
    {
        /// <summary>
        /// A fresh folder per run, where the server keeps received reports.
        /// </summary>
        private static readonly string s_serverFolder = Path.Combine(Path.GetTempPath(), "cer_tests_server_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy starts the server at most once, on the first test that reads Value, and the tests
        /// that use it share it.
        /// </summary>
        private static readonly Lazy<int> s_serverPort = new Lazy<int>(() =>
        {
            int port = FreePort();
            ReportServer.Program.Start(new[] { port.ToString(), "solutions.xml", s_serverFolder });
            return port;
        });

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Sends through the edit screen as the program joins its view models, and waits until the
        // loading screen ends.
        private static ResultViewModel Send(string serverUrl)
        {
            var process = new Process(Report.Describe(serverUrl));
            var edit = new EditViewModel(process);
            var loading = new LoadingViewModel(process);
            var result = new ResultViewModel(process);
            var ended = new ManualResetEventSlim();
            loading.EventRaised += (sender, type) => { if (BaseViewModel.EventType.EndLoading == type) ended.Set(); };
            edit.SendCommand.Execute(null);
            // A bounded wait makes a send that never ends fail the test instead of hanging it.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            return result;
        }

        [Fact]
        public void ASentReportIsKeptAndAnsweredWithItsSolution()
        {
            var result = Send("http://127.0.0.1:" + s_serverPort.Value + "/report");

            Assert.False(result.FailedSend);
            // The server files each report under a folder named by the remote id it returns.
            Assert.True(File.Exists(Path.Combine(s_serverFolder, result.ReportRemoteId.ToString(), "crash.dmp")));
            Assert.Equal("Update the graphics driver", result.SolutionViewModel.SolutionName);
            Assert.Equal(new Uri("https://support.example/render-crash"), result.ContactSupportLink);
            Assert.Equal(new Uri("https://accounts.example/downloads"), result.AutodeskAccountLink);
            Assert.Equal(new Uri("https://developer.example/render"), result.ContactDeveloperLink);
        }

        [Fact]
        public void AReportWhosePreparationFailsIsNotSentAndEndsTheLoading()
        {
            var process = new Process(Report.Describe());
            var edit = new EditViewModel(process);
            var result = new ResultViewModel(process);
            bool sent = false;
            // BeginSend would show the process reached the sending step.
            process.PropertyChanged += (sender, e) => sent |= ProcessEvents.BeginSend == e.PropertyName;
            var ended = new ManualResetEventSlim();
            // No LoadingViewModel exists here, so the end of loading is watched on the edit view
            // model.
            edit.EventRaised += (sender, type) => { if (BaseViewModel.EventType.EndLoading == type) ended.Set(); };

            // A line break pasted from a word processor is a vertical tab, which the report's XML can't hold.
            edit.UserComments = "first\vsecond";
            edit.SendCommand.Execute(null);

            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(sent);
            // The failure is still reported to the result screen, even though nothing was sent.
            Assert.True(result.FailedSend);
        }

        [Fact]
        public void AServerThatCannotBeReachedIsANetworkError()
        {
            // A port just released by FreePort has no listener, so the connection fails.
            var result = Send("http://127.0.0.1:" + FreePort() + "/report");

            Assert.True(result.FailedSend);
            Assert.Equal("The report server could not be reached. Please check your network connection.", result.FailedSendMessage);
        }

        [Fact]
        public void AReportThatTheServerRefusesIsAServerError()
        {
            // The server is running but the path is not its report path, so the refusal comes from
            // the server itself.
            var result = Send("http://127.0.0.1:" + s_serverPort.Value + "/elsewhere");

            Assert.True(result.FailedSend);
            Assert.Equal("The report server could not take the report. Please try again later.", result.FailedSendMessage);
        }
    }
}
