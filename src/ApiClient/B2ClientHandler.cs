/*
 * Uploads files to Backblaze B2 through its v2 HTTP API. Both upload paths begin by authorizing
 * with the account credential, which returns the API URL and token that later requests use.
 * UploadFile gets an upload URL and sends the whole file in one POST. UploadLargeFile runs start,
 * part-URL, part uploads and finish in that order, and each step hands the next its file id, URL
 * or SHA1 list. Every request goes through SendRequest, which resends a copy on HTTP 500 and
 * deserializes the body into the requested type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using PelsaRel.ApiClient.Commands;
using PelsaRel.Functions;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace PelsaRel.ApiClient
{
    public class B2ClientHandler
    {
        private const string BaseUrlBackBlaze = "https://api.backblazeb2.com";
        /// <summary>
        /// Read once per instance from the "b2_url" app setting. The public endpoint is used when
        /// the setting is absent.
        /// </summary>
        private readonly string baseUrl = ApplicationController.GetConfigurationManagerDefault().AppSettings.Settings["b2_url"]?.Value ?? BaseUrlBackBlaze;
        private const string AuthorizationResource = "/b2api/v2/b2_authorize_account";
        private const string GetUploadUrlResource = "/b2api/v2/b2_get_upload_url";
        private const string GetPartUploadUrlResource = "/b2api/v2/b2_get_upload_part_url";
        private const string StartLargeFileResource = "/b2api/v2/b2_start_large_file";
        private const string FinishLargeFileResource = "/b2api/v2/b2_finish_large_file";
        private string _credential = Convert.ToBase64String(Encoding.UTF8.GetBytes($"<B2_KEY_ID>:<B2_APPLICATION_KEY>"));

        /// <summary>
        /// Each call makes a new HttpClient with a 30-minute timeout. Any non-500 response body,
        /// errors included, is deserialized as T, and so is the last 500 once the tries run out.
        /// </summary>
        public async Task<T?> SendRequest<T>(HttpRequestMessage request, int tries = 3)
        {
            using var httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            // A copy is sent, so the request can be sent again.
            var response = await httpClient.SendAsync(await CopyRequest(request));

            // Only HTTP 500 is retried, and only while tries is above 1. The recursion passes the
            // original, never-sent request, so CopyRequest can build a fresh copy each time. With
            // the default of 3, two 500s lead to a third send with tries 1, and that response is
            // deserialized whatever its status.
            if (response.StatusCode.Equals(HttpStatusCode.InternalServerError) && tries > 1)
            {
                return await this.SendRequest<T?>(request, tries - 1);
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(jsonResponse);
        }

        /// <summary>
        /// An HttpRequestMessage can be sent only once, so this rebuilds the method, URI and
        /// headers. Content is buffered into a byte array and wrapped in a new ByteArrayContent,
        /// and the content headers are then copied onto it.
        /// </summary>
        private static async Task<HttpRequestMessage> CopyRequest(HttpRequestMessage request)
        {
            var copy = new HttpRequestMessage(request.Method, request.RequestUri);
            foreach (var header in request.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (request.Content != null)
            {
                copy.Content = new ByteArrayContent(await request.Content.ReadAsByteArrayAsync());
                foreach (var header in request.Content.Headers)
                    copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return copy;
        }

        public async Task<B2AuthorizationOutput?> Authorization()
        {
            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri($"{baseUrl}{AuthorizationResource}")
            };

            // Uses the HTTP Basic scheme with the Base64 text held in _credential. The response
            // supplies the token and API URL for every later call.
            request.Headers.TryAddWithoutValidation("Authorization", $"Basic {_credential}");

            return await SendRequest<B2AuthorizationOutput?>(request);
        }

        public async Task<B2GetPartUploadUrlOutput?> GetPartUploadUrl(B2AuthorizationOutput authorization, string fileId)
        {
            var inputJson = $@"{{""fileId"":""{fileId}""}}";

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri($"{authorization.ApiUrl}{GetPartUploadUrlResource}"),
                Content = new StringContent(inputJson)
            };

            // The token is sent as the whole header value with no scheme word.
            // TryAddWithoutValidation keeps the header parser from rejecting it.
            request.Headers.TryAddWithoutValidation("Authorization", authorization.Token);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return await SendRequest<B2GetPartUploadUrlOutput?>(request);
        }

        public async Task<B2GetUploadUrlOutput?> GetUploadUrl()
        {
            // Each call authorizes again. If Authorization returns null, the dereference after the
            // null-forgiving operator throws NullReferenceException.
            var authorization = await Authorization();
            var inputJson = $@"{{""bucketId"":""{authorization!.AllowedProperties.BucketId}""}}";

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri($"{authorization.ApiUrl}{GetUploadUrlResource}"),
                Content = new StringContent(inputJson)
            };

            request.Headers.TryAddWithoutValidation("Authorization", authorization.Token);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return await SendRequest<B2GetUploadUrlOutput?>(request);
        }

        /// <summary>
        /// Upload a file.
        /// </summary>
        public async Task<B2UploadOutput?> UploadFile(B2UploadInput input)
        {
            var uploadUrl = await GetUploadUrl();

            // The whole file is loaded into memory. Its SHA1, in whatever form
            // ComputeHash.GetSHA1Hash returns, goes in the X-Bz-Content-Sha1 header.
            var fileBytes = File.ReadAllBytes(input.FileDirectory);

            var fileSha1 = ComputeHash.GetSHA1Hash(fileBytes);

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(uploadUrl!.UploadUrl),
                Content = new ByteArrayContent(fileBytes)
            };

            request.Headers.TryAddWithoutValidation("Authorization", uploadUrl.Token);
            // EscapeDataString percent-encodes the name for the header, so "a b.zip" becomes
            // "a%20b.zip".
            request.Headers.Add("X-Bz-File-Name", Uri.EscapeDataString(input.FileName));
            request.Headers.Add("X-Bz-Content-Sha1", fileSha1);
            // The content type is application/zip for every file, whatever its real format.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            request.Content.Headers.ContentLength = fileBytes.Length;

            return await SendRequest<B2UploadOutput?>(request);
        }

        /// <summary>
        /// Largefile part upload
        /// </summary>
        public async Task<List<B2PartUploadOutput>> UploadFilePart(B2UploadInput input, B2GetPartUploadUrlOutput? uploadUrl, string fileId)
        {
            List<B2PartUploadOutput> result = new List<B2PartUploadOutput>();
            var fileSource = new FileInfo(input.FileDirectory);
            long fileSize = fileSource.Length;
            var totalSent = 0L;
            // Every part is 100,000,000 bytes except the last. For a 250,000,000-byte file, parts
            // 1 and 2 are full. The 50,000,000 bytes left are below partMinSize, so part 3 gets a
            // buffer of that size and the loop ends with 3 parts.
            var partSize = 100000000L;
            // Keeps the full part size, because partSize is overwritten for the last part.
            var partMinSize = partSize;
            // One buffer is reused for every full-size part. This works because each request is
            // awaited before the next Read overwrites it, and CopyRequest sends copied bytes.
            var data = new byte[partSize];
            var partNo = 1;

            // This is a do-while, so an empty file still runs once. partSize becomes 0 and a
            // single zero-length part 1 is sent.
            do
            {
                if (fileSize - totalSent < partMinSize)
                {
                    partSize = fileSize - totalSent;
                    data = new byte[partSize];
                }

                // The file is reopened for each part and positioned by Seek at totalSent.
                // FileShare.Read still lets other readers open it.
                using (var fileReader = File.Open(input.FileDirectory, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fileReader.Seek(totalSent, SeekOrigin.Begin);
                    // The cast to int fits, because partSize never exceeds 100,000,000.
                    fileReader.Read(data, 0, (int)partSize);
                }

                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(uploadUrl!.UploadUrl),
                    Content = new ByteArrayContent(data)
                };

                var sha1 = ComputeHash.GetSHA1Hash(data);

                request.Headers.TryAddWithoutValidation("Authorization", uploadUrl.Token);
                // Part numbers start at 1 and rise by one for each part.
                request.Headers.Add("X-Bz-Part-Number", partNo.ToString());
                request.Headers.Add("X-Bz-Content-Sha1", sha1);
                request.Content.Headers.ContentLength = data.Length;

                var response = await SendRequest<B2PartUploadOutput?>(request);
                // Results are added in part-number order, and a null response is stored as is.
                // UploadLargeFile passes this list to AddSha1List.
                result.Add(response!);

                ++partNo;
                totalSent += partSize;

            } while (totalSent < fileSize);

            return result;
        }

        /// <summary>
        /// Upload large file.
        /// </summary>
        public async Task<B2UploadOutput?> UploadLargeFile(B2UploadInput input)
        {
            // The order is fixed, because each step needs the previous one's output. Authorization
            // gives the token and URL, StartLargeFile gives the fileId, and GetPartUploadUrl needs
            // that fileId.
            var authorization = await Authorization();
            var largeFile = await this.StartLargeFile(authorization!, input);
            var partUploadUrl = await this.GetPartUploadUrl(authorization!, largeFile!.FileId);
            var partResponse = await this.UploadFilePart(input, partUploadUrl, largeFile!.FileId);

            var finishRequest = new B2FinishLargeFileInput()
            {
                FileId = largeFile.FileId
            };
            finishRequest.AddSha1List(partResponse);

            // Newtonsoft serializes this body from an object, while the other request bodies here
            // are built by string interpolation.
            var inputJson = JsonConvert.SerializeObject(finishRequest);

            var request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri($"{authorization!.ApiUrl}{FinishLargeFileResource}"),
                Content = new StringContent(inputJson)
            };

            request.Headers.TryAddWithoutValidation("Authorization", authorization.Token);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return await SendRequest<B2UploadOutput?>(request);
        }

        /// <summary>
        /// Start large file.
        /// </summary>
        public async Task<B2StartLargFileOutput?> StartLargeFile(B2AuthorizationOutput authorization, B2UploadInput input)
        {
            var inputJson = $@"{{""bucketId"":""{authorization.AllowedProperties.BucketId}"",""fileName"":""{input.FileName}"",""contentType"":""application/zip""}}";

            var request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri($"{authorization.ApiUrl}{StartLargeFileResource}"),
                Content = new StringContent(inputJson)
            };

            request.Headers.TryAddWithoutValidation("Authorization", authorization.Token);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // StringContent encodes as UTF-8 by default, so the UTF-8 byte count matches the bytes
            // actually sent.
            request.Content.Headers.ContentLength = Encoding.UTF8.GetByteCount(inputJson);

            return await SendRequest<B2StartLargFileOutput?>(request);
        }
    }
}
