using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Service.Domain.Entities.Socket;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Impl.Service.Especial
{
    /// <summary>
    /// The agent's HTTP client of the server's api/Binary (AppCoreSettings:UrlServerHost).
    /// </summary>
    public class ClientHttpRpa : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<ClientHttpRpa> _logger;

        public ClientHttpRpa(ILogger<ClientHttpRpa> logger)
        {
            IConfigurationRoot configuration = new ConfigurationBuilder()
                  .SetBasePath(Directory.GetCurrentDirectory())
                  .AddJsonFile("appsettings.json", true, false)
                  .Build();
            _httpClient = new HttpClient { BaseAddress = new Uri(configuration.GetSection("AppCoreSettings:UrlServerHost").Value.TrimEnd('/') + "/") };
            _logger = logger;
        }

        /// <summary>
        /// Posts the message to api/Binary, which passes it on to the board.
        /// </summary>
        public async Task SendFile(DataSocketMg dataSocketMg)
        {
            using (var response = await _httpClient.PostAsJsonAsync("api/Binary", dataSocketMg))
            {
                if (!response.IsSuccessStatusCode)
                    _logger.LogError("api/Binary respondio " + (int)response.StatusCode);
            }
        }

        /// <summary>
        /// Asks api/Binary/GetFile for the file header in folder pvl; pvl comes back empty when the
        /// server has no such file.
        /// </summary>
        public async Task<DataSocketMg> GetFileServer(DataSocketMg dataSocketMg)
        {
            try
            {
                using (var response = await _httpClient.PostAsJsonAsync("api/Binary/GetFile", dataSocketMg))
                {
                    if (response.IsSuccessStatusCode)
                        return await response.Content.ReadFromJsonAsync<DataSocketMg>();
                    _logger.LogError("api/Binary/GetFile respondio " + (int)response.StatusCode + " para " + dataSocketMg.header);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return new DataSocketMg { header = dataSocketMg.header, pvl = "" };
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
