/*
 * Holds the data for a password change. The request takes the user's server ID and token, the old
 * password and the new password entered twice. The response starts as Undefined with an empty
 * error-code list, so codes can be added without a null check. The parameterless constructors let
 * XmlSerializer create empty instances.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    public class ChangePasswordRequest
    {
        public string ID { get; set; }
        public string Token { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword1 { get; set; }
        public string NewPassword2 { get; set; }

        public ChangePasswordRequest() { }

        public ChangePasswordRequest(IxtelinUser user, string oldPassword, string newPassword1, string newPassword2)
        {
            ID = user.ServerID;
            Token = user.ServerToken;
            OldPassword = oldPassword;
            NewPassword1 = newPassword1;
            NewPassword2 = newPassword2;
        }
    }

    public class ChangePasswordResponse
    {
        public ChangePasswordStatus Status { get; set; }
        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public List<string> ErrorCodes { get; set; }

        public ChangePasswordResponse()
        {
            Status = ChangePasswordStatus.Undefined;
            ErrorCodes = new List<string>();
        }
    }

}
