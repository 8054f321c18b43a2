/*
 * Builds a request body from a file id and the SHA-1 of each uploaded part, serialized as
 * partSha1Array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PelsaRel.ApiClient.Commands
{
    public class B2FinishLargeFileInput
    {
        [JsonProperty("partSha1Array")]
        public List<string> Sha1List { get; private set; }

        [JsonProperty("fileId")]
        public string FileId { get; set; }

        /// <summary>
        /// Replaces any earlier list, copying each part's ContentSha1 in the order the parts appear
        /// in partList.
        /// </summary>
        public B2FinishLargeFileInput AddSha1List(List<B2PartUploadOutput> partList)
        {
            Sha1List = new List<string>();
            partList.ForEach(s => Sha1List.Add(s.ContentSha1));

            return this;
        }
    }
}
