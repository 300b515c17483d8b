/*
 * Destroys the effect object it sits on. If destroyOnStart is set, it is destroyed at once in
 * Start; otherwise it waits duration seconds, floored at 0.05 so that a zero or negative duration
 * still waits briefly.
 */
using UnityEngine;

namespace MMO.Gameplay
{
    /// <summary>
    /// 点击特效：本脚本只负责**到时候把它销毁**，寿命只认 duration。
    /// </summary>
    public class ClickEffect : MonoBehaviour
    {
        [Tooltip("销毁时顺便把同名的残留也清掉（一般不用勾）")]
        public bool destroyOnStart;

        void Start()
        {
            if (destroyOnStart)
            {
                Destroy(gameObject);
                return;
            }
            // 按 duration 收掉；不能比实际时长短很多，否则后半程动画会被掐掉。
            Destroy(gameObject, Mathf.Max(0.05f, duration));
        }
        [Tooltip("特效播多久后销毁（秒）。要比动画总时长略长一点，不然动画会被掐断")]
        public float duration = 0.5f;
    }  
}
