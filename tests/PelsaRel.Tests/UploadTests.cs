using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PelsaRel.ApiClient.Commands;
using PelsaRel.Models;
using Xunit;

namespace PelsaRel.Tests
{
    [Collection("stubs")]
    public class UploadTests
    {
        private readonly Stubs stubs;
        private ApplicationController Controller => ApplicationController.Instancia;

        public UploadTests(Stubs stubs)
        {
            this.stubs = stubs;
        }

        private string Archive(string name, int size)
        {
            var file = Path.Combine(stubs.DataFolder, name);
            var bytes = new byte[size];
            // Seeding Random with the size makes the content repeatable for a given size.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        private string Stored(string name) => Path.Combine(stubs.DataFolder, "api", "b2", name);

        [Fact]
        public async Task J21_BackupsAreUploadedUnderTheirDatabaseAndRecorded()
        {
            // The singleton keeps its databases across tests, so a second database ("upload", unit
            // 5) is added only when fewer than two exist.
            if (Controller.Server.DataBases.Count < 2)
            {
                stubs.Sql("master", "CREATE DATABASE upload");
                Controller.SaveServer(new DataBase(stubs.SqlServer, "upload", "sa", "senha", new[] { 5 }));
            }
            var executedAt = new DateTime(2026, 12, 1, 3, 0, 0);
            foreach (var db in Controller.Server.DataBases.Take(2))
            {
                // The archive name follows the pattern databaseId_serverId_date_time, such as
                // "5_3_01-12-2026_03hrs00min.zip" for database 5 on server 3.
                var zip = Archive($"{db.Id}_{Controller.Server.Id}_01-12-2026_03hrs00min.zip", 3000);
                Assert.True(await Controller.UploadBackup(zip, executedAt, "Teste"));

                // The stored object is expected under backup/{databaseId}/, and its bytes must
                // equal the local archive.
                var name = $"backup/{db.Id}/{Path.GetFileName(zip)}";
                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Stored(name)));
                // The newest entry in the backups list must name this database, the executedBy
                // text and the stored path.
                var recorded = stubs.State()["backups"].Last();
                Assert.Equal((db.Id, "Teste", name), ((string)recorded["databaseId"], (string)recorded["executedBy"], (string)recorded["filePath"]));
            }
        }

        [Fact]
        public async Task J21_LargeFileIsStoredWhole()
        {
            // 3 MiB plus 17 bytes is not a whole number of MiB, so the upload ends with a short
            // remainder. The stored file must still match byte for byte.
            var file = Archive("large.zip", 3 * 1024 * 1024 + 17);
            var output = await B2ApiController.Instance.B2Client.UploadLargeFile(new B2UploadInput().SetFileDirectory(file).SetFileName("backup/large/large.zip"));
            Assert.Equal("backup/large/large.zip", output.FileName);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Stored("backup/large/large.zip")));
        }

        [Fact]
        public async Task J21_RequestIsSentAgainAfterAServerError()
        {
            var port = Stubs.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var served = Task.Run(() =>
            {
                // The listener answers exactly two requests: first a 500, then a 200 carrying
                // apiUrl "again". Reading "again" therefore shows that SendRequest sent the
                // request a second time.
                foreach (var (status, body) in new[] { (500, "{}"), (200, "{\"apiUrl\":\"again\"}") })
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/b2api/v2/b2_authorize_account") { Content = new StringContent("{}") };

            var output = await B2ApiController.Instance.B2Client.SendRequest<B2AuthorizationOutput>(request);
            Assert.Equal("again", output.ApiUrl);
        }

        [Fact]
        public async Task J21_UploadWithWrongSha1IsRefused()
        {
            var client = B2ApiController.Instance.B2Client;
            var url = await client.GetUploadUrl();
            var request = new HttpRequestMessage(HttpMethod.Post, url.UploadUrl) { Content = new ByteArrayContent(new byte[] { 1, 2, 3 }) };
            request.Headers.TryAddWithoutValidation("Authorization", url.Token);
            request.Headers.Add("X-Bz-File-Name", "backup/x/wrong.zip");
            request.Headers.Add("X-Bz-Content-Sha1", new string('0', 40));

            var output = await client.SendRequest<B2UploadOutput>(request);
            // A refused upload yields an output with no FileName, and nothing is written to
            // storage.
            Assert.Null(output.FileName);
            Assert.False(File.Exists(Stored("backup/x/wrong.zip")));
        }
    }
}
