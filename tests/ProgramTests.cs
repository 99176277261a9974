/*
 * Runs the built program as a child process against a temporary database file and a local SMTP
 * server, then checks it through HTTP on port 9835, its console output, the mails received and the
 * file's contents. Start passes the arguments and console input, points the program's mail at the
 * local server through environment variables, collects its output lines and blocks until GET Cards
 * answers. Until is the shared polling helper, and Dispose kills the process before deleting the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace LemonClient_CLI.Tests
{
    // One class, so the tests that start the program on port 9835 never run at once.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, SMTP server
        /// and process.
        /// </summary>
        private string Folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The file does not exist until a test writes it or the program creates it.
        /// </summary>
        private string Database => Path.Combine(Folder, "data.ldb");
        private SimpleSmtpServer Smtp = SimpleSmtpServer.Start();
        private HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9835/") };
        private StringBuilder Output = new StringBuilder();
        private Process Lemon;

        /// <summary>
        /// Output lines arrive on another thread, so reads take the same lock as the handler that
        /// appends them.
        /// </summary>
        private string Console { get { lock (Output) return Output.ToString(); } }

        // Starts the built program with its arguments and console input, and waits until it serves.
        private void Start(string Input, params string[] Args)
        {
            ProcessStartInfo Info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            Info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LemonClient_CLI.dll"));
            foreach (string Arg in Args)
                Info.ArgumentList.Add(Arg);
            Info.Environment["SMTP_HOST"] = "127.0.0.1";
            Info.Environment["SMTP_PORT"] = Smtp.Configuration.Port.ToString();
            Lemon = Process.Start(Info);
            Lemon.OutputDataReceived += (Sender, Line) => { lock (Output) Output.AppendLine(Line.Data); };
            Lemon.BeginOutputReadLine();
            // All console input is written at once, before the wait, so the program can read it as
            // its prompts come.
            Lemon.StandardInput.Write(Input);
            Lemon.StandardInput.Flush();
            // A refused connection throws HttpRequestException, which counts as not serving yet.
            Until(() => { try { Get(); return true; } catch (HttpRequestException) { return false; } });
        }

        private string Get() => Client.GetStringAsync("Cards").GetAwaiter().GetResult();

        private static void Until(Func<bool> Condition)
        {
            // The condition is checked up to 201 times with 200 pauses of 100 ms, so about 20 s
            // pass before Tries reaches 200 and the assertion fails.
            for (int Tries = 0; !Condition(); Tries++)
            {
                Assert.True(Tries < 200, "Timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; the process is waited for so it has exited
            // before its folder is deleted.
            Lemon?.Kill(true);
            Lemon?.WaitForExit();
            Smtp.Stop();
            Directory.Delete(Folder, true);
        }

        [Fact]
        public async Task PutThenGetCardsGivesBackTheNewTextAndTheFileHoldsIt()
        {
            Start("", Database, "200", "sender@example.com", "user", "password");
            // With no database file yet, GET answers with the text null.
            Assert.Equal("null", Get());

            File.WriteAllText(Database, "{}");
            string Cards = "{\"Features\": {\"SongTime\": " + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}, \"Cards\": [\"Limão\"]}";
            // The PUT response echoes the stored text unchanged.
            Assert.Equal(Cards, await (await Client.PutAsync("Cards", new StringContent(Cards))).Content.ReadAsStringAsync());
            Assert.Equal(Cards, Get());

            Thread.Sleep(1000); // A numeric SongTime of today is read as such: the checks leave the file untouched.
            Assert.Equal(Cards, File.ReadAllText(Database));
            Assert.Equal(0, Smtp.ReceivedEmailCount);

            using (new FileStream(Database, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) // A locked file fails this request and the checks, not the program.
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetStringAsync("Cards"));
                Thread.Sleep(1000);
            }
            Assert.Equal(Cards, Get());
            Assert.Equal(0, Smtp.ReceivedEmailCount);
        }

        [Fact]
        public void ConsolePromptAsksAgainAfterAnInvalidAddress()
        {
            // The first address, bad, is rejected, so the prompt appears twice and splitting the
            // output on it gives 3 pieces.
            Start("bad\npassword\nana@example.com\npassword\n", Database, "200");
            Assert.Contains("Invalid email address!", Console);
            Assert.Equal(3, Console.Split("E-mail address: ").Length);
        }

        [Fact]
        public void OldSongTimeSendsOneReminderAndResetsIt()
        {
            // SongTime is a string of past milliseconds here, unlike the number written by the
            // first test.
            File.WriteAllText(Database, "{\"Features\": {\"SongTime\": \"1766448000000\", \"CurrentProfile\": \"Ana\"}, \"Profiles\": {\"Ana\": \"ana@example.com\"}}");
            Start("", Database, "300", "sender@example.com", "user", "password");
            Until(() => Smtp.ReceivedEmailCount > 0);
            // The extra wait lets a second, unwanted reminder arrive before the count is checked.
            Thread.Sleep(1500);

            Assert.Equal(1, Smtp.ReceivedEmailCount);
            MimeMessage Mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(Smtp.ReceivedEmail[0].Data)));
            Assert.Equal("ana@example.com", Smtp.ReceivedEmail[0].ToAddresses[0].Address);
            Assert.Equal("Já está na hora do Memóriado de hoje, Ana!", Mail.Subject);
            Assert.StartsWith("Oiê, Ana!", Mail.TextBody);
            long SongTime = Convert.ToInt64(JsonNode.Parse(File.ReadAllText(Database))["Features"]["SongTime"].ToString());
            // After the reset, SongTime must lie within 300000 ms, five minutes, of now.
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - SongTime, 0, 300000);
        }

        [Fact]
        public void ProfileWithoutEmailSendsNoMailAndKeepsServing()
        {
            File.WriteAllText(Database, "{\"Features\": {\"CurrentProfile\": \"Bia\"}, \"Profiles\": {\"Ana\": \"ana@example.com\"}, \"Cards\": [1, 2]}");
            Start("", Database, "300", "sender@example.com", "user", "password");
            // Bia has no entry under Profiles, so no address can be found for the current profile.
            Until(() => Console.Contains("Profile doesn't exist in the database or profile's email is invalid!"));

            Assert.Contains("Database does not exist!", Console); // SongTime is absent.
            Assert.Equal(0, Smtp.ReceivedEmailCount);
            JsonNode Cards = JsonNode.Parse(Get());
            Assert.Equal("Bia", Cards["Features"]["CurrentProfile"].ToString());
            // SongTime was missing from the file but is present in what GET returns, while the
            // other values are kept.
            Assert.NotNull(Cards["Features"]["SongTime"]);
            Assert.Equal("ana@example.com", Cards["Profiles"]["Ana"].ToString());
            Assert.Equal("[1,2]", Cards["Cards"].ToJsonString());
        }
    }
}
