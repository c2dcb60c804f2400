/*
 * Sends an HTML message; from is optional and defaults to null.
 */
using Service.SmartSrvWeb.Helpers;

namespace Service.SmartSrvWeb.Services
{
    public interface IEmailService
    {
        void Send(string to, string subject, string html, string from = null);
    }
}
