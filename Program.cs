using Hangfire;
using Hangfire.InMemory;
using Impl.Service.Especial;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Service.BusinessEvent.Impl;
using Service.BusinessEvent.Worker;
using Service.BusinessRunner.Impl;
using Service.EventScheduler.Impl;
using Service.EventWssocket.Hanlde;
using Service.EventWssocket.Impl;
using Service.EventWssocket.SockHub;
using Service.Mongo.Repository;
using Service.Mongo.Settings;
using Service.Orchestrator;
using Service.Orchestrator.Impl;
using System;
using System.Threading.Tasks;

namespace Service
{
    /// <summary>
    /// Starts the back end in one of its roles: server, agent or broker (first argument).
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var role = args.Length > 0 ? args[0] : "";
            IHost host = role switch
            {
                "server" => BuildServer(args),
                "agent" => BuildAgent(args),
                "broker" => BuildBroker(args),
                _ => null
            };
            // A missing or unknown role exits with code 2 before any host is built.
            if (host == null)
            {
                Console.Error.WriteLine("Uso: dotnet run -- server|agent|broker");
                Environment.Exit(2);
            }
            Console.WriteLine($"Iniciando rol {role}");
            host.Run();
        }

        /// <summary>
        /// Web app of the server: controllers under api/, the agents' hub, the board's /ws room,
        /// Hangfire and the Mongo repositories.
        /// </summary>
        public static WebApplication BuildServer(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Each role binds its own url from AppCoreSettings, so a server and an agent on one
            // machine need different values.
            builder.WebHost.UseUrls(builder.Configuration["AppCoreSettings:UrlServerHost"]);
            var services = builder.Services;
            services.AddControllers().AddNewtonsoftJson().AddApplicationPart(typeof(Program).Assembly);
            services.AddSignalR();
            services.Configure<MongoDbSettings>(builder.Configuration.GetSection("MongoDbSettings"));
            // Registered under the interface that MongoRepository takes, as the single bound
            // options instance.
            services.AddSingleton<IMongoDbSettings>(sp => sp.GetRequiredService<IOptions<MongoDbSettings>>().Value);
            // An open generic singleton gives one repository, and so one MongoClient, per document
            // type for the app's lifetime.
            services.AddSingleton(typeof(IMongoRepository<>), typeof(MongoRepository<>));
            services.AddSingleton<AgentRpaRepository>();
            services.AddSingleton<EventsRpaRepository>();
            // Built at registration with the queue uri, before the app exists.
            services.AddSingleton<IBusinessEventRpa>(new BusinessEventRpa(builder.Configuration["connectionsQueue:uri"]));
            services.AddWebSocketManagerRoom();
            // With in-memory storage, scheduled jobs are lost when the process stops.
            services.AddHangfire(configuration => configuration.UseInMemoryStorage());
            // Polling each second lets delayed jobs start within about a second of their due time.
            services.AddHangfireServer(options => options.SchedulePollingInterval = TimeSpan.FromSeconds(1));
            services.AddSingleton<EventSchedulerRpa>();

            var app = builder.Build();
            // UseWebSockets must precede the /ws mapping, or upgrade requests on that route are
            // not accepted.
            app.UseWebSockets();
            // The handler comes from the built container at startup, so the room services must
            // already be registered.
            app.MapWebSocketManagerRpa("/ws", app.Services.GetRequiredService<MessageHandlerRoom>());
            app.MapControllers();
            app.MapHub<ServerAgentRpaHub>("/ServerAgentRpaHub");
            app.MapHub<ServerBoardRpaHub>("/ServerBoardRpaHub");
            return app;
        }

        /// <summary>
        /// Web app of the agent on its own port: the runtime's /ws, the hub client of the server, the
        /// hook server's client and WorkerEventRunner run by RunOrchestrator.
        /// </summary>
        public static WebApplication BuildAgent(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["AppCoreSettings:UrlAgentHost"]);
            var services = builder.Services;
            services.AddWebSocketManagerRpa();
            services.AddSingleton<ListenerWs>();
            services.AddSingleton<ClientHttpRpa>();
            services.AddSingleton<EventConsumeHub>();
            services.AddSingleton<WorkerEventRunner>();
            // The func resolves the WorkerEventRunner singleton lazily, inside the container.
            AddOrchestrators(builder.Configuration, services, sp => sp.GetRequiredService<WorkerEventRunner>().StartEventRunner);

            var app = builder.Build();
            app.UseWebSockets();
            app.MapWebSocketManagerRpa("/ws", app.Services.GetRequiredService<MessageHandler>());
            return app;
        }

        /// <summary>
        /// Generic host of the broker: WorkerEventBroker's two consumers run by RunOrchestrator.
        /// </summary>
        public static IHost BuildBroker(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            // Built outside the container before the host. Both consumer funcs below share this
            // one worker.
            var worker = new WorkerEventBroker(builder.Configuration["connectionsQueue:uri"]);
            AddOrchestrators(builder.Configuration, builder.Services, sp => worker.StartEventBroker, sp => worker.StartEventNotify);
            return builder.Build();
        }

        /// <summary>
        /// One RunOrchestrator per func, loaded before the host starts it.
        /// </summary>
        private static void AddOrchestrators(IConfiguration configuration, IServiceCollection services, params Func<IServiceProvider, Func<Task>>[] funcs)
        {
            services.Configure<OrchSettings>(configuration.GetSection("OrchSettings"));
            services.AddTransient<IOrchestratorTask, OrchestratorTask>();
            services.AddTransient<RunOrchestrator>();
            // RunOrchestrator is transient, so each func gets its own instance, and each is
            // started by the host as a hosted service. foreach gives every iteration its own func,
            // so no factory shares another's func.
            foreach (var func in funcs)
                services.AddSingleton<IHostedService>(sp =>
                {
                    var runOrchestrator = sp.GetRequiredService<RunOrchestrator>();
                    // The factory blocks on LoadEvent. A failure there surfaces while the host
                    // resolves its hosted services, before any of them starts.
                    runOrchestrator.LoadEvent(func(sp), false).GetAwaiter().GetResult();
                    return runOrchestrator;
                });
        }
    }
}
