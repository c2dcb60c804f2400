/*
 * Consumes RabbitMQ messages through one connection and one channel opened at construction. If no
 * connection is obtained, the channel stays null and every operation returns early. Initialize and
 * DeQueueAuto register an async push consumer with manual acks. DeQueueCustom pulls one message
 * and passes it through the callback. DeQueueCustomEvent pulls one message and returns it. Every
 * body is read as UTF-8 JSON and deserialized into EventBusiness.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Service.Domain.Entities.Queue;
using Service.Rabbit.BaseHelper;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;

namespace Service.EventConsumer.Provider
{
    public class RabbitMqConsume : IProviderConsume
    {
        private readonly IConnection connection;
        private readonly IModel channel;
        /// <summary>
        /// Backing field for EvenBusiness. While it is null, QueueReceived does nothing, so push
        /// consumers ack and discard messages without handling them.
        /// </summary>
        public Func<EventBusiness, Task> evenBusiness;

        public RabbitMqConsume(string host, string username, string password, int port)
        {
            // The helper is disposed right after it yields the connection. The connection itself
            // is kept and released in Dispose.
            using (var baseHelper = new MQBaseHelper(host, username, password, port))
            {
                connection =  baseHelper.GetConnection();                
            }           

            // A null connection leaves the channel null, and every operation checks for that.
            if (connection == null)
                return;

            channel = connection.CreateModel();
        }

        public RabbitMqConsume(string uri)
        {
            using (var baseHelper = new MQBaseHelper())
            {
                connection = baseHelper.GetConnection(uri);   
            }

            if (connection == null)
                return;

            channel = connection.CreateModel();
        }

        public async Task DeQueueAuto(string queue)
        {
            if (channel == null)
                return;

            channel.QueueDeclare(queue: queue, durable: true, exclusive: false, autoDelete: false, arguments: null);
            // With a prefetch count of 1, the broker sends at most one unacknowledged message to
            // this consumer at a time, so messages are handled one after another.
            channel.BasicQos(prefetchSize: 0, prefetchCount: 1, global: false);

            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (model, ea) =>
            {
                try
                {                    
                    var body = ea.Body.ToArray();
                    // A failing message is reported and requeued once; if its redelivery fails
                    // too, it is dropped.
                    await QueueReceived(Encoding.UTF8.GetString(body));
                }
                catch (Exception ex)
                {  
                    Console.WriteLine(ex.Message);
                    channel.BasicNack(deliveryTag: ea.DeliveryTag, multiple: false, requeue: !ea.Redelivered);
                    // Returning here skips the ack below, so a message is never both nacked and
                    // acked.
                    return;
                }
                channel.BasicAck(deliveryTag: ea.DeliveryTag, multiple: false);
            };

            // Manual ack mode; the ack or nack inside the handler is what releases each message.
            channel.BasicConsume(queue: queue, autoAck: false, consumer: consumer);            

            // Completes as soon as the consumer is registered, not when messages are processed,
            // which happens later in the Received handler.
            await Task.FromResult<int>(0);
        }

        public Func<EventBusiness, Task> EvenBusiness {
            get => evenBusiness;
            set => evenBusiness = value;
        }

        public void Dispose()
        {
            connection?.Dispose();
            channel?.Dispose();
        }

        /// <summary>
        /// Deserializes with default System.Text.Json options, so property names are
        /// case-sensitive. Invalid JSON throws, and the calling handler turns that into a nack. A
        /// body of "{}" yields an EventBusiness with default property values.
        /// </summary>
        public async Task QueueReceived(string message)
        {
            if (evenBusiness != null)
            {
                await evenBusiness(JsonSerializer.Deserialize<EventBusiness>(message));
            }
        }

        public async Task<EventBusiness> DeQueueCustomEvent(string queue)
        {
            if (channel == null)
                return null;

            EventBusiness _eventBusiness = null;

            // With noAck set to true, the broker removes the message as soon as it is fetched. A
            // body that fails to deserialize therefore gives the same null result as an empty
            // queue.
            bool noAck = true;

               
            try
            {
                // Declared as the publisher declares it: a get on a queue never declared closes the channel.
                channel.QueueDeclare(queue: queue, durable: true, exclusive: false, autoDelete: false, arguments: null);
                // BasicGet returns null when the queue has no ready message.
                var result = channel.BasicGet(queue, noAck);

                if (result != null)
                {
                    try
                    {
                        var body = result.Body.ToArray();
                        _eventBusiness = JsonSerializer.Deserialize<EventBusiness>(Encoding.UTF8.GetString(body));                        
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return await Task.FromResult<EventBusiness>(_eventBusiness);
        }

        public async Task DeQueueCustom(string queue)
        {
            if (channel == null)
                return ;

            // Acked only once handled; a message whose handler throws is requeued once, as in
            // DeQueueAuto, and the error goes to the caller.
            bool noAck = false;


            try
            {
                // A null result means the queue is empty, and the method returns without invoking
                // the callback.
                var result = channel.BasicGet(queue, noAck);

                if (result != null)
                {
                    try
                    {
                        var body = result.Body.ToArray();
                        await QueueReceived(Encoding.UTF8.GetString(body));                        
                        channel.BasicAck(deliveryTag: result.DeliveryTag, multiple: false);
                    }
                    catch (Exception)
                    {
                        channel.BasicNack(deliveryTag: result.DeliveryTag, multiple: false, requeue: !result.Redelivered);
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            await Task.FromResult<int>(0);
        }

        /// <summary>
        /// Uses the same push setup as DeQueueAuto. Each call registers one more consumer on the
        /// shared channel, and each consumer has its own prefetch limit of 1.
        /// </summary>
        public async Task Initialize(string queue)
        {
            if (channel == null)
                return;

            channel.QueueDeclare(queue: queue, durable: true, exclusive: false, autoDelete: false, arguments: null);

            channel.BasicQos(prefetchSize: 0, prefetchCount: 1, global: false);

            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (model, ea) =>
            {
                try
                {
                    var body = ea.Body.ToArray();
                    await QueueReceived(Encoding.UTF8.GetString(body));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    channel.BasicNack(deliveryTag: ea.DeliveryTag, multiple: false, requeue: !ea.Redelivered);
                    return;
                }
                 
                channel.BasicAck(deliveryTag: ea.DeliveryTag, multiple: false);
            };

            channel.BasicConsume(queue: queue, autoAck: false, consumer: consumer);

            await Task.FromResult<int>(0);
        }

        /// <summary>
        /// Reports only whether the constructor obtained a connection. It does not recheck whether
        /// that connection is still open.
        /// </summary>
        public bool Connected()
        {
            return (connection != null);
        }
    }
}
