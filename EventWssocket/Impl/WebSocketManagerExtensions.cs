/*
 * Registration and mapping helpers for the WebSocket handlers. Each Add method registers a
 * ConnectionManager singleton and one handler singleton, and the room variant also adds two hub
 * types. The container builds the handlers with the shared manager and their other dependencies.
 * MapWebSocketManagerRpa branches a request path to WebSocketManagerMiddleware, which receives the
 * chosen handler instance.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Service.EventWssocket.Handle;
using Service.EventWssocket.Hanlde;
using Service.EventWssocket.SockHub;

namespace Service.EventWssocket.Impl
{
    public static class WebSocketManagerExtensions
    {
        public static IServiceCollection AddWebSocketManagerRpa(this IServiceCollection services)
        {
            // Calling more than one Add method registers ConnectionManager more than once; single
            // resolution uses the last registration, so every handler built from the container
            // shares that one instance.
            services.AddSingleton<ConnectionManager>();
            services.AddSingleton<MessageHandler>();
            return services;
        }
        public static IServiceCollection AddWebSocketManagerRoom(this IServiceCollection services)
        {
            services.AddSingleton<ConnectionManager>();
            services.AddSingleton<ServerAgentRpaHub>();
            services.AddSingleton<ServerBoardRpaHub>();
            services.AddSingleton<MessageHandlerRoom>();
            return services;
        }
        public static IServiceCollection AddWebSocketManagerBrowser(this IServiceCollection services)
        {
            services.AddSingleton<ConnectionManager>();
            services.AddSingleton<MessageHandlerBrowser>();
            return services;
        }

        public static IApplicationBuilder MapWebSocketManagerRpa(this IApplicationBuilder app, PathString path, WebSocketHandler handler)
        {
            // Only requests under path reach the middleware, and the handler is passed as an extra
            // constructor argument to WebSocketManagerMiddleware.
            return app.Map(path, _app => _app.UseMiddleware<WebSocketManagerMiddleware>(handler));
        }
    }

}
