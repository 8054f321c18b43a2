// B2 storage (v2 API) part of the stand-in, written from the calls in ApiClient/B2ClientHandler.cs:
// authorize (HTTP Basic "keyId:key", by default the client's own credential line, or the
// B2_KEY_ID / B2_APPLICATION_KEY environment variables), upload URLs, single uploads and large
// files in parts, each body checked against its X-Bz-Content-Sha1. Stored files are kept under
// <data>/b2/<B2 file name>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public partial class Server
    {
        private const string BucketId = "4a48fe8875c6214145260818";
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, string> largeFiles = new Dictionary<string, string>();

        private string B2Folder => Path.Combine(dataFolder, "b2");

        private void HandleB2(HttpListenerContext context, string path)
        {
            var request = context.Request;
            JObject answer;
            try
            {
                lock (tokens)
                {
                    answer = path == "/b2api/v2/b2_authorize_account" ? Authorize(request) : B2Route(path, request);
                }
            }
            catch (ApiException e)
            {
                // Every failure is answered with code "bad_request" and the B2 code only in
                // message, unlike B2, which puts codes such as "unauthorized" or "bad_auth_token"
                // in the code field itself.
                Reply(context.Response, e.Status, new JObject { ["status"] = e.Status, ["code"] = "bad_request", ["message"] = e.Message });
                return;
            }
            Reply(context.Response, 200, answer);
        }

        private JObject Authorize(HttpListenerRequest request)
        {
            var keyId = Environment.GetEnvironmentVariable("B2_KEY_ID") ?? "<B2_KEY_ID>";
            var key = Environment.GetEnvironmentVariable("B2_APPLICATION_KEY") ?? "<B2_APPLICATION_KEY>";
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(keyId + ":" + key));
            if (request.Headers["Authorization"] != expected)
                throw new ApiException(401, "unauthorized");
            // This answer has fewer fields than B2's, which also include accountId and
            // recommendedPartSize, and tokens issued here never expire, unlike B2's 24-hour
            // tokens.
            return new JObject
            {
                ["apiUrl"] = baseUrl,
                ["authorizationToken"] = NewToken(),
                ["downloadUrl"] = baseUrl,
                ["allowed"] = new JObject { ["bucketId"] = BucketId, ["bucketName"] = "backups" }
            };
        }

        private string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return token;
        }

        private JObject B2Route(string path, HttpListenerRequest request)
        {
            // Any token issued here passes on any route, whereas B2 ties each upload token to its
            // own upload URL.
            if (!tokens.Contains(request.Headers["Authorization"] ?? ""))
                throw new ApiException(401, "bad_auth_token");
            if (path.StartsWith("/b2upload/"))
                return Upload(path.Substring(10), request);

            var body = Body(request);
            switch (path)
            {
                case "/b2api/v2/b2_get_upload_url":
                    if ((string)body["bucketId"] != BucketId) throw new ApiException(400, "invalid bucketId");
                    return new JObject { ["uploadUrl"] = baseUrl + "/b2upload/file", ["authorizationToken"] = NewToken(), ["bucketId"] = BucketId };
                case "/b2api/v2/b2_start_large_file":
                    if ((string)body["bucketId"] != BucketId) throw new ApiException(400, "invalid bucketId");
                    var fileId = NewId();
                    largeFiles[fileId] = (string)body["fileName"];
                    Directory.CreateDirectory(PartFolder(fileId));
                    return new JObject { ["fileId"] = fileId };
                case "/b2api/v2/b2_get_upload_part_url":
                    var id = KnownLargeFile((string)body["fileId"]);
                    return new JObject { ["uploadUrl"] = baseUrl + "/b2upload/part/" + id, ["authorizationToken"] = NewToken(), ["fileId"] = id };
                case "/b2api/v2/b2_finish_large_file":
                    return Finish(KnownLargeFile((string)body["fileId"]), body["partSha1Array"].Values<string>().ToList());
            }
            throw new ApiException(404, "not_found");
        }

        private string KnownLargeFile(string fileId)
        {
            return fileId != null && largeFiles.ContainsKey(fileId) ? fileId : throw new ApiException(400, "file_not_present");
        }

        private string PartFolder(string fileId) => Path.Combine(dataFolder, "b2-parts", fileId);

        private static byte[] CheckedBody(HttpListenerRequest request)
        {
            var stream = new MemoryStream();
            request.InputStream.CopyTo(stream);
            var bytes = stream.ToArray();
            if (request.ContentLength64 != bytes.Length)
                throw new ApiException(400, "bad content length");
            // Only the exact hash passes, whereas B2 also accepts "do_not_verify" and
            // "hex_digits_at_end", both of which fail here.
            if (!string.Equals(Sha1(bytes), request.Headers["X-Bz-Content-Sha1"], StringComparison.OrdinalIgnoreCase))
                throw new ApiException(400, "Sha1 did not match data received");
            return bytes;
        }

        private static string Sha1(byte[] bytes)
        {
            using var sha = SHA1.Create();
            return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        private JObject Upload(string target, HttpListenerRequest request)
        {
            var bytes = CheckedBody(request);
            if (target == "file")
            {
                var name = Uri.UnescapeDataString(request.Headers["X-Bz-File-Name"] ?? throw new ApiException(400, "missing X-Bz-File-Name"));
                Store(name, bytes);
                return new JObject { ["fileId"] = NewId(), ["fileName"] = name };
            }
            var fileId = KnownLargeFile(target.Substring(5));
            var part = int.Parse(request.Headers["X-Bz-Part-Number"] ?? throw new ApiException(400, "missing X-Bz-Part-Number"));
            File.WriteAllBytes(Path.Combine(PartFolder(fileId), part.ToString("D5")), bytes);
            return new JObject { ["contentLength"] = bytes.Length, ["contentSha1"] = Sha1(bytes), ["fileId"] = fileId, ["partNumber"] = part };
        }

        private JObject Finish(string fileId, List<string> sha1s)
        {
            // Any number of parts, even one, is joined in name order, while B2 needs at least two
            // parts for a large file.
            var parts = Directory.GetFiles(PartFolder(fileId)).OrderBy(p => p).ToList();
            var received = parts.Select(p => Sha1(File.ReadAllBytes(p))).ToList();
            if (!received.SequenceEqual(sha1s, StringComparer.OrdinalIgnoreCase))
                throw new ApiException(400, "partSha1Array does not match the parts received");
            var joined = new MemoryStream();
            foreach (var part in parts)
            {
                var bytes = File.ReadAllBytes(part);
                joined.Write(bytes, 0, bytes.Length);
            }
            Store(largeFiles[fileId], joined.ToArray());
            Directory.Delete(PartFolder(fileId), true);
            var name = largeFiles[fileId];
            largeFiles.Remove(fileId);
            return new JObject { ["fileId"] = fileId, ["fileName"] = name };
        }

        private void Store(string name, byte[] bytes)
        {
            var file = Path.GetFullPath(Path.Combine(B2Folder, name));
            if (!file.StartsWith(B2Folder)) throw new ApiException(400, "bad file name");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }
    }
}
