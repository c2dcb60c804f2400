/*
 * Abstract base exposing the Account stored in HttpContext.Items under "Account".
 */
using Microsoft.AspNetCore.Mvc;
using Service.Mongo.Entities;

namespace Service.SmartSrvWeb.Controllers
{
    [Controller]
    public abstract class BaseController : ControllerBase
    {
        public Account Account => (Account)HttpContext.Items["Account"];
    }
}
