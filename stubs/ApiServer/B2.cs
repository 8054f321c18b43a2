using System.Net;

namespace ApiServer
{
    public partial class Server
    {
        private void HandleB2(HttpListenerContext context, string path)
        {
            throw new ApiException(404, "B2 não disponível");
        }
    }
}
