/*
 * Carries the outcome of a login attempt; Ok and Fail build the success and failure forms.
 */
using UnityEngine;


namespace MMO.Auth
{
    //登录验证结果
    public class AuthResult
{
    public bool success;           // 是否登录成功
    public string accountId;       // 登录后拿到的账号 ID（之后用来读档）
    public string token;           // （可选）登录凭证，将来网络模式用
    public string errorMessage;    // 失败原因（失败时给玩家看）
 
    // 便捷方法：快速构造成功/失败结果
    public static AuthResult Ok(string accountId, string token = null)
    {
        return new AuthResult { success = true, accountId = accountId, token = token };
    }
 
    public static AuthResult Fail(string message)
    {
        // Failure leaves accountId and token null.
        return new AuthResult { success = false, errorMessage = message };
    }
}
}
