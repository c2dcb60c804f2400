using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The server role, started once for the tests of the "roles" collection, as Program builds it.
    /// The agent role is started by the tests that need it (StartAgent).
    /// </summary>
    public class RolesFixture : IAsyncLifetime
    {
        public WebApplication Server { get; private set; }
        public WebApplication Agent { get; private set; }
        public HttpClient Http { get; private set; }

        public async Task InitializeAsync()
        {
            Server = Service.Program.BuildServer(new string[0]);
            // The trailing slash makes relative paths like "api/Scheduler" append to the
            // configured URL instead of replacing its last segment.
            Http = new HttpClient { BaseAddress = new Uri(Server.Configuration["AppCoreSettings:UrlServerHost"].TrimEnd('/') + "/") };
            await Server.StartAsync();
        }

        public async Task StartAgent()
        {
            // Built once and then shared by every test of the collection, however many tests call
            // this.
            if (Agent != null)
                return;
            Agent = Service.Program.BuildAgent(new string[0]);
            await Agent.StartAsync();
        }

        public T Get<T>() => Server.Services.GetRequiredService<T>();

        public async Task<string> Post(string path, object body)
        {
            using (var response = await Http.PostAsJsonAsync(path, body))
                return await response.Content.ReadAsStringAsync();
        }

        public async Task DisposeAsync()
        {
            // The agent is stopped only if some test started it.
            if (Agent != null)
                await Agent.StopAsync();
            await Server.StopAsync();
        }
    }

    [CollectionDefinition("roles")]
    public class RolesCollection : ICollectionFixture<RolesFixture>
    {
    }
}
