using RabbitMQ.Client;
using System;

namespace Service.Rabbit.BaseHelper
{
    /// <summary>
    /// Opens RabbitMQ connections, from host settings or from an amqp URI. The caller owns the
    /// connection it gets; null means none could be opened.
    /// </summary>
    public class MQBaseHelper : IDisposable
    {
        private readonly ConnectionFactory factory;

        public MQBaseHelper(string host, string user, string password, int port)
        {
            factory = new ConnectionFactory { HostName = host, UserName = user, Password = password, Port = port, DispatchConsumersAsync = true };
        }

        public MQBaseHelper()
        {
            factory = new ConnectionFactory { DispatchConsumersAsync = true };
        }

        public IConnection GetConnection()
        {
            try
            {
                return factory.CreateConnection();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IConnection GetConnection(string uri)
        {
            try
            {
                factory.Uri = new Uri(uri);
                return factory.CreateConnection();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
