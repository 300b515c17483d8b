/*
 * Hooks the Button on the same object to Application.Quit when the scene starts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 退出游戏按钮脚本
    /// 挂载到退出按钮上
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class ExitGameButton : MonoBehaviour
    {
        private void Start()
        {
            Button btn = GetComponent<Button>();
            btn.onClick.AddListener(QuitGame);
        }

        /// <summary>
        /// 退出游戏
        /// </summary>
        public void QuitGame()
        {
            // Ends a built player; inside the editor this call has no effect.
            Application.Quit();
        }
    }
}
