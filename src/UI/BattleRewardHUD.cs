/*
 * Collects reward messages from any caller in a static queue and shows them one at a time on a
 * child text object. ShowMessage only enqueues. Each frame, Update takes the next message, but
 * only when nothing is currently on screen. Show starts a timer coroutine, and when the timer ends
 * it hides the text and clears showRoutine, which lets the next message through.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MMO.UI
{
    public class BattleRewardHUD : MonoBehaviour
    {
        [Tooltip("提示文字显示时长（秒），到点自动隐藏")]
        public float displayDuration = 3f;

        private TextMeshProUGUI rewardText;
        private Coroutine showRoutine;

        private const int MaxPendingMessages = 10;
        /// <summary>
        /// Static, so the queue is shared by every instance, and messages queued before any HUD
        /// exists wait for the first one to run Update.
        /// </summary>
        private static readonly Queue<string> pendingMessages = new Queue<string>();

        public static void ShowMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            // The queue is bounded at MaxPendingMessages by dropping the oldest entry; for
            // example, the eleventh unread message pushes out the first.
            if (pendingMessages.Count >= MaxPendingMessages)
                pendingMessages.Dequeue();
            pendingMessages.Enqueue(message);
        }

        private void Awake()
        {
            // Only a direct child named exactly "RewardText" is found; without one, Update never
            // dequeues, so messages just collect up to the cap.
            Transform t = transform.Find("RewardText");
            if (t != null)
                rewardText = t.GetComponent<TextMeshProUGUI>();

            if (rewardText != null)
                rewardText.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            // Deactivating the HUD stops HideAfterDelay: a message left showing gets its full time
            // again, so showRoutine is cleared in the end and the queue moves on.
            showRoutine = rewardText != null && rewardText.gameObject.activeSelf ? StartCoroutine(HideAfterDelay()) : null;
        }

        private void Update()
        {
            // A non-null showRoutine means a message is still on screen, so queued messages wait
            // rather than overwrite it.
            if (showRoutine != null) return;
            if (rewardText == null) return;
            if (pendingMessages.Count > 0)
                Show(pendingMessages.Dequeue());
        }

        private void Show(string message)
        {
            if (rewardText == null) return;
            rewardText.text = message;
            rewardText.gameObject.SetActive(true);

            if (showRoutine != null)
                StopCoroutine(showRoutine);
            showRoutine = StartCoroutine(HideAfterDelay());
        }

        private IEnumerator HideAfterDelay()
        {
            yield return new WaitForSeconds(displayDuration);
            if (rewardText != null)
                rewardText.gameObject.SetActive(false);
            // Clearing this is what unblocks Update for the next queued message.
            showRoutine = null;
        }
    }
}
