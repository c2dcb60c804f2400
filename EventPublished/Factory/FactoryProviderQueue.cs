/*
 * Chooses and builds the queue provider, either from the connectionsQueue section of
 * appsettings.json in the working directory or from a connection URI. RabbitMQ is the only
 * recognised transport, and other cases yield null.
 */
using System.IO;
using Microsoft.Extensions.Configuration;
using Service.Provider.EventPublished;

namespace Service.EventPublished.Factory
{
    public class FactoryProviderQueue
    {
        public IProviderQueue BuildProviderQueue()
        {
            IConfigurationBuilder builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true, false);
            IConfigurationRoot config = builder.Build();
            string driver = config.GetSection("connectionsQueue:driver").Value;
            string host = config.GetSection("connectionsQueue:host").Value;
            string username = config.GetSection("connectionsQueue:username").Value;
            string password = config.GetSection("connectionsQueue:password").Value;
            int port = int.Parse(config.GetSection("connectionsQueue:port").Value);

            // The driver match ignores case, so "RabbitMQ" also selects this provider.
            if (driver.ToLower() == "rabbitmq") return new RabbitMqQueue(host, username, password, port);
            return null;
        }

        public IProviderQueue BuildProviderQueue(string uri)
        {
            if (uri.IndexOf("amqp:") >= 0) return new RabbitMqQueue(uri);
            return null;
        }
    }
}
