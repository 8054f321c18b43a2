/*
 * Creates one shared instance on the first access to Instance; the instance's B2ClientHandler is
 * built once and then kept.
 */
using PelsaRel.ApiClient;

namespace PelsaRel.Models
{
    public class B2ApiController
    {
        private static B2ApiController instance;

        protected B2ApiController() => this.B2Client = new B2ClientHandler();                

        public static B2ApiController Instance => instance ?? (instance = new B2ApiController());
        public B2ClientHandler B2Client { get; }
    }
}
