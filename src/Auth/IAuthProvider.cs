/*
 * Login backends report their result through a callback.
 */
using System;

namespace MMO.Auth
{
    public interface IAuthProvider
    {
        void Login(string account, string password, Action<AuthResult> onDone);
    }
}
