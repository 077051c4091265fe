using System.Collections.Generic;

namespace Ixtelin.Storage
{
    /// <summary>
    /// The user name (an e-mail address) and password for a sign-in.
    /// </summary>
    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public LoginRequest() { }

        public LoginRequest(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    public class LoginResponse
    {
        public LoginStatus Status { get; set; }
        public string UserName { get; set; }
        public string NickName { get; set; }
        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public List<string> ErrorCodes { get; set; }

        /// <summary>
        /// Status starts as Undefined with an empty error list, as in ChangePasswordResponse.
        /// </summary>
        public LoginResponse()
        {
            Status = LoginStatus.Undefined;
            ErrorCodes = new List<string>();
        }
    }

    /// <summary>
    /// A new account: the ID (e-mail address), the password entered twice and an optional
    /// nickname.
    /// </summary>
    public class RegisterUserRequest
    {
        public string ID { get; set; }
        public string Password1 { get; set; }
        public string Password2 { get; set; }
        public string Nickname { get; set; }

        public RegisterUserRequest() { }
    }
}
