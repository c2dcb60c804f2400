namespace Service.SmartSrvWeb.Helpers
{
    /// <summary>
    /// Request and response types named by IAccountService.
    /// </summary>
    public class AuthenticateRequest { }
    public class AuthenticateResponse { }
    public class RegisterRequest { }
    public class ForgotPasswordRequest { }
    public class ValidateResetTokenRequest { }
    public class ResetPasswordRequest { }
    public class AccountResponse { }
    public class CreateRequest { }
    public class UpdateRequest { }
}
