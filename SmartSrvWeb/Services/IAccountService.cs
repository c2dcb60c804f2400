/*
 * Account operations: token sign-in, refresh and revocation with the caller's ipAddress,
 * registration and password recovery with an origin, email and reset-token checks, and account
 * management by string id.
 */
using Service.SmartSrvWeb.Helpers;
using System.Collections.Generic;

namespace Service.SmartSrvWeb.Services
{
    public interface IAccountService
    {
        /// <summary>
        /// The ipAddress argument is passed alongside each token operation.
        /// </summary>
        AuthenticateResponse Authenticate(AuthenticateRequest model, string ipAddress);
        AuthenticateResponse RefreshToken(string token, string ipAddress);
        void RevokeToken(string token, string ipAddress);
        void Register(RegisterRequest model, string origin);
        void VerifyEmail(string token);
        void ForgotPassword(ForgotPasswordRequest model, string origin);
        void ValidateResetToken(ValidateResetTokenRequest model);
        void ResetPassword(ResetPasswordRequest model);
        IEnumerable<AccountResponse> GetAll();
        AccountResponse GetById(string id);
        AccountResponse Create(CreateRequest model);
        AccountResponse Update(string id, UpdateRequest model);
        void Delete(string id);
    }
}
