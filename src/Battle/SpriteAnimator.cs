/*
 * Plays a battle action on the attached Animator by name, preferring a trigger and falling back to
 * a bool, and clears those bools on request.
 */
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// Maps BattleAction enum to Animator triggers/bools.
    /// Action params: "Idle", "Attack", "Skill", "Hurt", "Defend", "Die", "Flee".
    /// </summary>
    public class SpriteAnimator : MonoBehaviour
    {
        private Animator animator;

        private static readonly string[] ParamNames = new string[]
        {
            "Idle", "Attack", "Skill", "Hurt", "Defend", "Die", "Flee"
        };

        private void Awake()
        {
            animator = GetComponent<Animator>();
        }

        public void Play(BattleAction action)
        {
            // Awake caches the Animator once; with none on the object, both public methods do
            // nothing.
            if (animator == null) return;
            // The action's integer value indexes ParamNames, so BattleAction values must run 0 to
            // 6 in this same order.
            string param = ParamNames[(int)action];

            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.name == param && p.type == AnimatorControllerParameterType.Trigger)
                {
                    animator.SetTrigger(param);
                    return;
                }
            }

            // Bools set here stay true; ResetActionParams is what turns them off.
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.name == param && p.type == AnimatorControllerParameterType.Bool)
                {
                    animator.SetBool(param, true);
                    return;
                }
            }
        }

        public void ResetActionParams()
        {
            if (animator == null) return;
            // Only bool parameters named in ParamNames are cleared; triggers and other parameters
            // are left alone.
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                for (int i = 0; i < ParamNames.Length; i++)
                {
                    if (p.name == ParamNames[i] && p.type == AnimatorControllerParameterType.Bool)
                    {
                        animator.SetBool(p.name, false);
                    }
                }
            }
        }
    }
}
