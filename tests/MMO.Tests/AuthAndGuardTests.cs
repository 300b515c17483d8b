/*
 * Drives LocalAuthProvider.Login through the engine host, where the callback stores its AuthResult
 * in a captured local and the test steps simulated frames until it appears. Empty fields are
 * refused before any frame runs, the password "fail" gives a failed result, and success arrives
 * only once fakeDelay has passed.
 */
using MMO.Auth;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    public class AuthAndGuardTests : GameTest
    {
        /// <summary>
        /// Steps at most the given number of frames and stops as soon as the callback fills result;
        /// with 0 frames a non-null result can only come from Login itself.
        /// </summary>
        static AuthResult LoginAndWait(string account, string password, float frames)
        {
            var auth = new GameObject("Auth").AddComponent<LocalAuthProvider>();
            AuthResult result = null;
            auth.Login(account, password, r => result = r);
            for (int i = 0; i < frames && result == null; i++) EngineHost.Frame();
            return result;
        }

        [Fact]
        public void LoginRefusesEmptyFieldsAtOnceAndTheFailKeyword()
        {
            Assert.Equal("请输入账号", LoginAndWait("", "pw", 0).errorMessage);
            Assert.Equal("请输入密码", LoginAndWait("tom", "", 0).errorMessage);
            AuthResult failed = LoginAndWait("tom", "fail", 60);
            Assert.False(failed.success);
            Assert.Equal("账号或密码错误", failed.errorMessage);
        }

        [Fact]
        public void LoginSucceedsOnlyAfterTheDelay()
        {
            var auth = new GameObject("Auth").AddComponent<LocalAuthProvider>();
            AuthResult result = null;
            auth.Login("tom", "secret", r => result = r);
            // Half the delay leaves result null; the second Advance brings the total to 1.5 ×
            // fakeDelay, past the delay, so the callback must have fired.
            EngineHost.Advance(auth.fakeDelay * 0.5f);
            Assert.Null(result);
            EngineHost.Advance(auth.fakeDelay);
            Assert.True(result.success);
            Assert.Equal("tom", result.accountId);
        }
    }
}
