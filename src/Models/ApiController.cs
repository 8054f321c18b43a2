/*
 * Keeps one lazily created ApiController whose ApiClientHandler is built from the "api_url" app
 * setting, falling back to a built-in address when that setting is missing. GetStatus turns the
 * handler's online check into the Online or Offline status constant.
 */
using PelsaRel.ApiClient;

namespace PelsaRel.Models
{
    public class ApiController
    {
        private static ApiController instance;
        protected ApiController()
        {
            ApiClient = new ApiClientHandler(ApplicationController.GetConfigurationManagerDefault().AppSettings.Settings["api_url"]?.Value ?? @"https://api.updater.example");
        }

        public static ApiController Instance
        {
            get
            {
                var apiController = instance ?? new ApiController();
                instance = apiController;

                return apiController;
            }
        }

        public ApiClientHandler ApiClient { get; }

        public string GetStatus()
        {
            return ApiClient.ApiEstaOnline() ? Constantes.ApiStatus.Online : Constantes.ApiStatus.Offline;
        }
    }
}
