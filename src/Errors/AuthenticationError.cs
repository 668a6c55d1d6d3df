/*
 * Defines a base exception for authentication failures and nested subclasses that each pass a
 * fixed message to it, so callers can catch the base type or test for one case, as the file-event
 * handler does with NotAuthenticated.
 */
using System;

namespace WellaVik.Errors
{
    public class AuthenticationError : Exception
    {
        /// <summary>
        /// The nested subclasses fix their message through this constructor, while the base type
        /// itself can carry any message.
        /// </summary>
        public AuthenticationError(string message) : base(message)
        {
        }

        public class InvalidSSOError : AuthenticationError
        {
            public InvalidSSOError() : base("The e-mail provided doesn't correspond to any authentication provider in the database.")
            {
            }
        }

        public class AuthMethodUnavailable : AuthenticationError
        {
            public AuthMethodUnavailable() : base("The selected authentication method is not currently available.")
            {
            }
        }

        public class AuthPending : AuthenticationError
        {
            public AuthPending() : base("The authorization request is still pending.")
            {
            }
        }

        public class AuthTimeOut : AuthenticationError
        {
            public AuthTimeOut() : base("The authorization request has timed out.")
            {
            }
        }

        public class NotAuthenticated : AuthenticationError
        {
            public NotAuthenticated() : base("No authentication available. Please, login before running this operation.")
            {
            }
        }
    }
}
