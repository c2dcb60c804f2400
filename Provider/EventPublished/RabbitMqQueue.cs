/*
 * Publishes models as UTF-8 JSON to durable RabbitMQ queues over one connection and channel opened
 * at construction. The connection comes from a helper that is disposed once the connection is
 * obtained. Messages are marked persistent and sent through the default exchange, which routes
 * them by queue name.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Service.Rabbit.BaseHelper;

namespace Service.Provider.EventPublished
{
    public class RabbitMqQueue : IProviderQueue
    {
        private readonly IConnection connection;
        private readonly IModel channel;
        private readonly IBasicProperties properties;

        public RabbitMqQueue(string host, string username, string password, int port)
        {
            using (var baseHelper = new MQBaseHelper(host, username, password, port))
            {
                connection = baseHelper.GetConnection();
            }

            channel = connection.CreateModel();
            properties = channel.CreateBasicProperties();
            properties.Persistent = true;
        }

        public RabbitMqQueue(string uri)
        {
            try
            {
                using (var baseHelper = new MQBaseHelper())
                {
                    connection = baseHelper.GetConnection(uri);
                }

                // If no connection is obtained, channel stays null, so Connected returns false and
                // QueueMessageAsync does nothing.
                if (connection == null) return;
                channel = connection.CreateModel();
                properties = channel.CreateBasicProperties();
                properties.Persistent = true;
            }
            catch (Exception e)
            {
            }
        }

        public bool Connected()
        {
            return channel != null;
        }

        public void Dispose()
        {
            connection?.Dispose();
            channel?.Dispose();
        }

        public async Task QueueMessageAsync<T>(T model, string queue)
        {
            if (channel == null) return;
            // Declaring on every publish has no effect when the queue already exists with the same
            // arguments: durable, not exclusive and not auto-delete.
            channel.QueueDeclare(queue, true, false, false);
            var message = JsonSerializer.Serialize(model);
            var body = Encoding.UTF8.GetBytes(message);

            channel.BasicPublish(string.Empty, queue, properties, body);
            // The publish itself is synchronous; this line only gives the method an
            // already-completed task to await.
            await Task.FromResult(0);
        }
    }
}
