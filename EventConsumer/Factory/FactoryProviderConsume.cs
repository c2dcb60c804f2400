/*
 * Chooses and builds the consumer provider. The parameterless form reads connection settings from
 * appsettings.json in the current directory, which is optional and not reloaded, and uses the
 * driver setting. The URI form decides from the URI's scheme text. An unrecognized choice yields
 * null.
 */
using Microsoft.Extensions.Configuration;
using Service.EventConsumer.Provider;
using System.IO;

namespace Service.EventConsumer.Factory
{
    public class FactoryProviderConsume
    {
        public IProviderConsume BuildProviderConsume()
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true, false);

            var config = configuration.Build();

            var driver = config.GetSection("connectionsQueue:driver").Value;
            var host = config.GetSection("connectionsQueue:host").Value;
            var user = config.GetSection("connectionsQueue:username").Value;
            var password = config.GetSection("connectionsQueue:password").Value;
            // The port setting must be present and an integer string, or int.Parse throws before
            // any provider is built.
            var port = int.Parse(config.GetSection("connectionsQueue:port").Value);

            if (driver.ToLower() == "rabbitmq")
            {
                return new RabbitMqConsume(host, user, password, port);
            }
            else
            {
                return null;
            }
        }

        public IProviderConsume BuildProviderConsume(string uri)
        {
            if (uri.IndexOf("amqp:") >= 0)
            {
                return new RabbitMqConsume(uri);
            }
            else
            {
                return null;
            }
        }
    }
}
