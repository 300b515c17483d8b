/*
 * Fake login component: Login runs a coroutine that checks input, optionally waits, then passes
 * success or failure to the callback. StartCoroutine needs this component on an active GameObject.
 */
using System.Collections;
using UnityEngine;

namespace MMO.Auth
{
    public class LocalAuthProvider : MonoBehaviour, IAuthProvider
    {
        [Header("=== 模拟参数 ===")]
        [Tooltip("假装登录要花的时间（秒）。模拟网络延迟，让'登录中...'能被看到。设 0 则立刻返回")]
        public float fakeDelay = 0.5f;
 
        [Tooltip("密码填这个字符串时会故意登录失败（用来测试错误提示）。留空则不启用")]
        public string failPasswordKeyword = "fail";
 
        public void Login(string account, string password, System.Action<AuthResult> onDone)
        {
            StartCoroutine(LoginRoutine(account, password, onDone));
        }
        private IEnumerator LoginRoutine(string account, string password, System.Action<AuthResult> onDone)
        {
            // These checks run before any yield, so for empty fields onDone fires inside the Login
            // call itself.
            if (string.IsNullOrEmpty(account))
            {
                onDone?.Invoke(AuthResult.Fail("请输入账号"));
                yield break;
            }
            if (string.IsNullOrEmpty(password))
            {
                onDone?.Invoke(AuthResult.Fail("请输入密码"));
                yield break;
            }
            if (fakeDelay > 0f)
            {
                yield return new WaitForSeconds(fakeDelay);
            }
            // An empty keyword turns this off; with the default, password "fail" fails after the
            // delay.
            if (!string.IsNullOrEmpty(failPasswordKeyword) && password == failPasswordKeyword)
            {
                Debug.Log($"[LocalAuthProvider] 假登录失败（测试用：密码填了 {failPasswordKeyword}）");
                onDone?.Invoke(AuthResult.Fail("账号或密码错误"));
                yield break;
            }
            Debug.Log($"[LocalAuthProvider] 假登录成功，账号：{account}");
            // Any other password succeeds, using the typed account as the id and no token.
            onDone?.Invoke(AuthResult.Ok(account));
        }
    }
}
