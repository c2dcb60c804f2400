using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using Microsoft.Extensions.Logging;
using Service.common.Utils;
using System.Net;
using Service.Domain.Entities.Socket;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;
using Impl.Service.Especial;
using Service.Mongo.Model;
using Service.EventWssocket.Hanlde;
using System.Threading;

namespace Service.EventWssocket.Impl
{
    public class EventConsumeHub : IDisposable
    {
        private HubConnection connection;

        /// <summary>
        /// nao mudar pois o socket esta usado
        /// </summary>
        public Func<DataSocketMg, Task> CallBackEvenBusiness { get; set; }

        private readonly string strIPAddress = string.Empty;
        private readonly string strHostAddress = string.Empty;
        private readonly string strMacAddress = string.Empty;
        private string urlbase = "http://localhost:5000";
        private string strUsername = string.Empty;
        private string strPassword = string.Empty;
        private string strDomain = string.Empty;

        private readonly ILogger<EventConsumeHub> _logger;
        private ClientHttpRpa _clientHttpRpa;
        private IServiceProvider _serviceProvider;
        private Timer _timer;

        /// <summary>
        /// Fires immediately, then every 10 s. Callbacks can overlap if LoadAsyncHub takes longer
        /// than 10 s, since .Wait() blocks the timer thread.
        /// </summary>
        private void StartTimerValid()
        {
            if (_timer == null)
                _timer = new Timer(UpdateConnectDoWork, null, TimeSpan.Zero,
                    TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Rebuilds the hub when there is no connection or it has fully dropped. The Connecting and
        /// Reconnecting states are left to the automatic reconnect.
        /// </summary>
        private void UpdateConnectDoWork(object state)
        {
            try
            {
                if (connection == null)
                {
                    LoadAsyncHub().Wait();
                    return;
                }

                if (connection.State == HubConnectionState.Disconnected)
                {
                    LoadAsyncHub().Wait();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }

        public EventConsumeHub(ILogger<EventConsumeHub> logger,IServiceProvider serviceProvider, ClientHttpRpa clientHttpRpa)
        {
            IConfigurationRoot configuration = new ConfigurationBuilder()
                  .SetBasePath(Directory.GetCurrentDirectory())
                  .AddJsonFile("appsettings.json", true, false)
                  .Build();

            // An empty or missing AppCoreSettings:UrlServerHost keeps the localhost:5000 default.
            // The optional json file is read once, from the current directory, not the
            // executable's folder.
            if (!string.IsNullOrEmpty(configuration.GetSection("AppCoreSettings:UrlServerHost").Value))
            {
                urlbase = configuration.GetSection("AppCoreSettings:UrlServerHost").Value;
            }

            strHostAddress = HostInfo.GetLocalHostAddress();
            strIPAddress = HostInfo.GetLocalIPAddress();
            strMacAddress = HostInfo.GetLocalMacAddress();
            _serviceProvider = serviceProvider;
            _logger = logger;
            _clientHttpRpa = clientHttpRpa;
        }

        /// <summary>
        /// Stamps the host identity and the current ConnectionId on the message, then routes it by
        /// typ. The message is always disposed afterwards, even on failure, so callers must not
        /// reuse it.
        /// </summary>
        public async Task SendMessageServ(DataSocketMg dataSocketMg)
        {
            try
            {
                // Before the first LoadAsyncHub there is no connection, and the message is dropped
                // rather than sent.
                if (connection == null)
                    return;

                if (connection.State == HubConnectionState.Disconnected)
                {
                    await LoadAsyncHub();
                }

                // If a reload just above failed, the state is not Connected and the message is
                // dropped without logging.
                if (connection.State == HubConnectionState.Connected)
                {
                    dataSocketMg.iphost = strIPAddress;
                    dataSocketMg.host = strHostAddress;
                    dataSocketMg.idConn = connection.ConnectionId;
                    dataSocketMg.mask = strMacAddress;
                    switch (dataSocketMg.typ)
                    {
                        #region QUEUE

                        case "pMgq":
                            {
                                await connection.InvokeAsync("OnMessageQueue",
                                   JsonSerializer.Serialize(dataSocketMg));
                            }
                            break;
                        case "pFc":
                            {
                                await connection.InvokeAsync("OnMessageDeque",
                                   JsonSerializer.Serialize(dataSocketMg));
                            }
                            break;
                        #endregion
                        // Both of these types go over HTTP through ClientHttpRpa instead of the
                        // hub.
                        case "pCr":
                        case "pPn":
                            {
                                await _clientHttpRpa.SendFile(dataSocketMg);
                                break;
                            }
                        case "pCr(deprecated)":
                            {
                                ImageMessage file = new ImageMessage
                                {
                                    ImageBinary = Convert.FromBase64String(dataSocketMg.pvl),
                                };
                                // The binary goes as a separate argument, so the Base64 copy is
                                // cleared to avoid sending the payload twice.
                                dataSocketMg.pvl = "";
                                await connection.InvokeAsync("BinaryMessage", file, JsonSerializer.Serialize(dataSocketMg));
                                file?.Dispose();
                            }
                            break;
                        default:
                            {
                                await connection.InvokeAsync("OnMessageCli", JsonSerializer.Serialize(dataSocketMg));
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

            dataSocketMg?.Dispose();
            await Task.FromResult(0);
        }

        /// <summary>
        /// Identifies this host to the server under the given ConnectionId. It must run after each
        /// start or reconnect.
        /// </summary>
        private async Task RegisterClient(string ConnectionId)
        {
            DataSocketMg message = new DataSocketMg()
            {
                idConn = ConnectionId,
                host = strHostAddress,
                iphost = strIPAddress,
                mask = strMacAddress,
                Prt = "0",
                pvl = "Register",
                typ = "pRg",
                socketId = "",
                header = ""
            };
            await connection.InvokeAsync("OnRegisterClient", JsonSerializer.Serialize(message));
            message?.Dispose();
        }

        public async Task LoadAsyncHub()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = 10;
            // These callbacks set a process-wide setting for ServicePointManager-based requests.
            // The first assignment replaces any earlier handler, and the += adds a second one with
            // the same rule. Both run again on every reload.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (senderHttps, certificate, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
            ServicePointManager.ServerCertificateValidationCallback +=
                  (sender, certificate, chain, errors) =>
                  {
                      return errors == System.Net.Security.SslPolicyErrors.None;
                  };

            try
            {
                // Each call builds a new connection and replaces the field without stopping or
                // disposing the previous one. Handlers are attached to the new instance only.
                connection = new HubConnectionBuilder()
                  .WithUrl(new Uri(urlbase + "/ServerAgentRpaHub"))
                  .WithAutomaticReconnect()
                  .Build();


                // Both timeouts are 60 minutes, so a dead server goes unnoticed for up to an hour.
                // The timer only acts on the Disconnected state.
                connection.HandshakeTimeout = TimeSpan.FromMinutes(60);
                connection.ServerTimeout = TimeSpan.FromMinutes(60);

                // Closed only fires once the automatic reconnect gives up or the connection is
                // stopped. The handler waits a random 0–4 whole seconds, so many agents do not
                // restart at the same moment, then starts again and re-registers. If that start
                // fails, the 10 s timer retries.
                connection.Closed += async (error) =>
                {
                    try
                    {
                        _logger.LogError("Reconnecting" + error?.Message);
                        await Task.Delay(new Random().Next(0, 5) * 1000);
                        await connection.StartAsync();
                        await RegisterClient(connection.ConnectionId);

                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Reconnecting" + ex?.Message);
                    }
                };

                // A malformed JSON payload makes Deserialize throw inside the handler. This is not
                // caught here.
                connection.On<string>("OnMessageServ", async (callbackmg) =>
                {
                    await ProcessMessageSr(JsonSerializer.Deserialize<DataSocketMg>(callbackmg));
                });

                connection.On<ImageMessage, string>("OnMessageServBin", async (data, callbackmg) =>
                {
                    await ProcessMessageSrBin(data, JsonSerializer.Deserialize<DataSocketMg>(callbackmg));
                });

                connection.On<string>("OnMessageServGetBin", async (callbackmg) =>
                {
                    await ProcessMessageSrGetBin(JsonSerializer.Deserialize<DataSocketMg>(callbackmg));
                });

                // A new ConnectionId comes with every reconnect, so the host must register again
                // for the server to route to it.
                connection.Reconnected += async (error) =>
                {
                    try
                    {
                        await RegisterClient(connection.ConnectionId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Reconnecting" + ex?.Message);
                    }
                };

                await connection.StartAsync();
                await RegisterClient(connection.ConnectionId);
            }
            catch (Exception ex)
            {
                _logger.LogError("LoadAsyncHub " + ex.Message);
            }

            // The timer is started even when the connection fails, so it keeps retrying. The null
            // check keeps a single timer.
            StartTimerValid();

        }

        /// <summary>
        /// solicitacao para receber arquvio do clinte
        /// </summary>
        /// <returns></returns>
        public async Task ProcessMessageSrGetBin(DataSocketMg dataSocketMg)
        {
            MessageHandler _messageHandler = _serviceProvider.GetRequiredService<MessageHandler>();
            try
            {
                switch (dataSocketMg.typ)
                {
                    case "pSh":
                        {
                            var sharedMetadata = JsonSerializer.Deserialize<SchedulerRpa>(dataSocketMg.header);
                            var fileSh = CombineInFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempFlow"), sharedMetadata.file);
                            var pvl = dataSocketMg.pvl;
                            // This pvl and header tell GetFileServer which shared file to return.
                            // The original pvl is kept to restore later.
                            dataSocketMg.pvl = "TempFileOutSh";
                            dataSocketMg.header = sharedMetadata.file;
                            var dataMsgFile = await _clientHttpRpa.GetFileServer(dataSocketMg);

                            // The flow is run either from a fresh download or from a copy already
                            // cached in TempFlow. An empty pvl with no cached file skips the whole
                            // run sequence silently.
                            if (dataMsgFile.pvl != "" || File.Exists(fileSh))
                            {
                                if (dataMsgFile.pvl != "")
                                {
                                    dataSocketMg.pvl = dataMsgFile.pvl;
                                    await FileUtils.Base64ToFile(dataSocketMg.pvl, fileSh);
                                }

                                // With no local client connected, this starts the runtime through
                                // the "pNb" path and waits 5 s for it to connect before the flow
                                // is sent to it.
                                if (await _messageHandler.CountConnect() == 0)
                                {
                                    dataSocketMg.typ = "pNb";
                                    await ProcessMessageSr(dataSocketMg);
                                    await Task.Delay(5000);
                                }

                                // The message object is reused for the whole sequence pOp → pSh →
                                // optional PVs → pSt/pSf, all sent to the last connected client.
                                // The delays of 10 s and 0.5 s give the client time to open the
                                // flow before the next step. The saved pvl is restored for the
                                // "pSh" step.
                                dataSocketMg.pvl = fileSh;
                                dataSocketMg.typ = "pOp";
                                await _messageHandler.SendMessageToLastAsync(JsonSerializer.Serialize(dataSocketMg));
                                await Task.Delay(10000);
                                dataSocketMg.pvl = pvl;
                                dataSocketMg.typ = "pSh";
                                await _messageHandler.SendMessageToLastAsync(JsonSerializer.Serialize(dataSocketMg));
                                await Task.Delay(500);
                                //executar
                                if (sharedMetadata.param.Trim() != "")
                                {
                                    dataSocketMg.pvl = sharedMetadata.param;
                                    dataSocketMg.typ = "PVs";
                                    await _messageHandler.SendMessageToLastAsync(JsonSerializer.Serialize(dataSocketMg));
                                }
                                //fechar
                                if (sharedMetadata.func == "F9")
                                {
                                    dataSocketMg.typ = "pSt";
                                    await _messageHandler.SendMessageToLastAsync(JsonSerializer.Serialize(dataSocketMg));
                                }
                                else
                                {
                                    dataSocketMg.typ = "pSf";
                                    await _messageHandler.SendMessageToLastAsync(JsonSerializer.Serialize(dataSocketMg));
                                }
                            }

                            dataMsgFile?.Dispose();
                            break;
                        }
                    case "pSa":
                        {
                            var folderpathcap = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                            // Tries up to three ancestor folders for SmartRuntimeCaptura.exe. Each
                            // fallback cuts at the last separator before the previous cut, so for
                            // "C:\a\b\c\d" the candidates are "C:\a\b\c", "C:\a\b", then "C:\a".
                            // The third candidate is used without checking that the exe exists
                            // there, and LastIndexOf returning -1 on a path without "\" makes
                            // Substring throw.
                            var folderruntimepathcap = folderpathcap.Substring(0, folderpathcap.LastIndexOf("\\"));

                            if (!File.Exists(Path.Combine(folderruntimepathcap, "SmartRuntimeCaptura.exe")))
                            {
                                folderruntimepathcap = folderpathcap.Substring(0, folderruntimepathcap.LastIndexOf("\\"));
                                if (!File.Exists(Path.Combine(folderruntimepathcap, "SmartRuntimeCaptura.exe")))
                                {
                                    folderruntimepathcap = folderpathcap.Substring(0, folderruntimepathcap.LastIndexOf("\\"));
                                }
                            }

                            var fileRecv = CombineInFolder(folderruntimepathcap, dataSocketMg.header);
                            var dataMsgFile = await _clientHttpRpa.GetFileServer(dataSocketMg);
                            dataSocketMg.pvl = dataMsgFile.pvl;
                            await FileUtils.Base64ToFile(dataSocketMg.pvl, fileRecv);

                            dataMsgFile?.Dispose();
                            break;
                        }
                    case "pOp":
                        {
                            var ret = await _clientHttpRpa.GetFileServer(dataSocketMg);
                            var fileDest = CombineInFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempFlow"), dataSocketMg.header);
                            dataSocketMg.pvl = ret.pvl;
                            await FileUtils.Base64ToFile(dataSocketMg.pvl, fileDest);
                            dataSocketMg.pvl = fileDest;
                            await _messageHandler.SendMessageAsync(dataSocketMg.socketId, JsonSerializer.Serialize(dataSocketMg));
                            ret?.Dispose();
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            dataSocketMg?.Dispose();
        }


        /// <summary>
        /// Same as the "pSa" and "pOp" cases in ProcessMessageSrGetBin, but the content arrives as
        /// bytes in the hub call instead of by HTTP.
        /// </summary>
        public async Task ProcessMessageSrBin(ImageMessage file, DataSocketMg dataSocketMg)
        {
            MessageHandler _messageHandler = _serviceProvider.GetRequiredService<MessageHandler>();
            try
            {
                switch (dataSocketMg.typ)
                {
                    case "pSa":
                        {
                            var folderDest = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                            var folderruntime = folderDest.Substring(0, folderDest.LastIndexOf("\\"));
                            if (!File.Exists(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe")))
                            {
                                folderruntime = folderDest.Substring(0, folderruntime.LastIndexOf("\\"));
                                if (!File.Exists(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe")))
                                {
                                    folderruntime = folderDest.Substring(0, folderruntime.LastIndexOf("\\"));
                                }

                            }
                            var fileRecep = CombineInFolder(folderruntime, dataSocketMg.header);
                            await FileUtils.ArrByteToFile(file.ImageBinary, fileRecep);
                        }
                        break;
                    case "pOp":
                        {
                            var fileDest = CombineInFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempFlow"), dataSocketMg.header);
                            await FileUtils.ArrByteToFile(file.ImageBinary, fileDest);
                            dataSocketMg.pvl = fileDest;
                            await _messageHandler.SendMessageAsync(dataSocketMg.socketId, JsonSerializer.Serialize(dataSocketMg));
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

            dataSocketMg?.Dispose();
        }
        /// <summary>
        /// chamadas de servidor para cliente
        /// </summary>
        /// <param name="dataSocketMg"></param>
        public async Task ProcessMessageSr(DataSocketMg dataSocketMg)
        {
            MessageHandler _messageHandler = _serviceProvider.GetRequiredService<MessageHandler>();
            try
            {
                switch (dataSocketMg.typ)
                {
                    case "cFh":
                        {
                            // The "cFh" type only refreshes the local agent list. Nothing is
                            // written to disk.
                            await _messageHandler.RefreshAgents();
                            break;
                        }
                    case "pNb":
                        //executar exe
                        {
                            // The scheduled task is only created when ExecuteRuntime returns
                            // false.
                            if (await _messageHandler.ExecuteRuntime(dataSocketMg))
                                break;

                            var folderDest = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                            var folderruntime = folderDest.Substring(0, folderDest.LastIndexOf("\\"));
                            if (!File.Exists(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe")))
                            {
                                folderruntime = folderDest.Substring(0, folderruntime.LastIndexOf("\\"));
                                if (!File.Exists(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe")))
                                {
                                    folderruntime = folderDest.Substring(0, folderruntime.LastIndexOf("\\"));
                                }
                            }

                            // The runtime is started through a one-time scheduled task 1 s from
                            // now, named "Start SmartBotRuntime". Registering again under the same
                            // name reuses that task name.
                            using (TaskService ts = new TaskService())
                            {
                                ts.Execute(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe"))
                                    .Once()
                                    .Starting(DateTime.Now.AddSeconds(1))
                                    .AsTask("Start SmartBotRuntime");
                            }
                        }
                        break;
                    case "pSa":
                        {
                            var folderDest = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                            var folderruntime = folderDest.Substring(0, folderDest.LastIndexOf("\\"));
                            if (!File.Exists(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe")))
                            {
                                folderruntime = folderDest.Substring(0, folderruntime.LastIndexOf("\\"));
                                if (!File.Exists(Path.Combine(folderruntime, "SmartRuntimeCaptura.exe")))
                                {
                                    folderruntime = folderDest.Substring(0, folderruntime.LastIndexOf("\\"));
                                }

                            }
                            var fileRecep = CombineInFolder(folderruntime, dataSocketMg.header);
                            await FileUtils.Base64ToFile(dataSocketMg.pvl, fileRecep);
                            break;
                        }
                    case "pOp":
                        {
                            var fileDest = CombineInFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempFlow"), dataSocketMg.header);
                            await FileUtils.Base64ToFile(dataSocketMg.pvl, fileDest);
                            dataSocketMg.pvl = fileDest;
                            await _messageHandler.SendMessageAsync(dataSocketMg.socketId, JsonSerializer.Serialize(dataSocketMg));
                            break;
                        }
                    default:
                        await _messageHandler.SendMessageAsync(dataSocketMg.socketId, JsonSerializer.Serialize(dataSocketMg));
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            dataSocketMg?.Dispose();
        }

        /// <summary>
        /// Resolves name against baseFolder and rejects any result outside it, so a header like
        /// "..\x" or an absolute path throws instead of writing elsewhere. The trailing separator
        /// makes "C:\a\TempFlowX" fail the prefix check against "C:\a\TempFlow\". The returned path
        /// is the unresolved combination, which points at the same file once the check passes.
        /// </summary>
        private static string CombineInFolder(string baseFolder, string name)
        {
            var basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Caminho fora da pasta de destino: " + name);
            return Path.Combine(baseFolder, name);
        }

        #region IDisposable Support
        private bool disposedValue = false; // Para detectar chamadas redundantes

        /// <summary>
        /// Waits synchronously for the stop. DisposeAsync is not awaited. The timer is disposed
        /// after the connection, so a tick in between can rebuild the hub.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                connection?.StopAsync().Wait();
                connection?.DisposeAsync();

                _timer?.Dispose();

                disposedValue = true;
            }
        }

        // Código adicionado para implementar corretamente o padrão descartável.
        public void Dispose()
        {
            // Não altere este código. Coloque o código de limpeza em Dispose(bool disposing) acima.
            Dispose(true);
        }
        #endregion
    }

}
