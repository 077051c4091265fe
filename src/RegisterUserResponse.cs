/*
 * Carries the outcome of a user registration; Status starts Undefined until a handler sets it, and
 * ErrorCodes starts as an empty list, so callers can add codes without a null check.
 */
using System;
using System.Collections.Generic;

namespace Ixtelin.Storage
{
    public class RegisterUserResponse
    {
        public RegisterUserStatus Status { get; set; }
        public Int32 ResponseCode { get; set; }
        public String ResponseMessage { get; set; }
        public List<String> ErrorCodes { get; set; }

        public RegisterUserResponse()
        {
            Status = RegisterUserStatus.Undefined;

            ErrorCodes = new List<String>();
        }
    }
}
