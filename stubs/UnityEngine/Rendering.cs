// Stand-in for the Unity engine (not the engine): renderers, Animator and audio; they draw and play nothing, and renderers keep their settings.

namespace UnityEngine
{
    /// <summary>Draws nothing; keeps its settings.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingOrder;
        public int sortingLayerID;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public bool flipY;
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    /// <summary>
    /// An animator controller asset. The stand-in holds only its parameter list (what the
    /// Animator exposes); scene builders make one with the parameters the asset would have.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        readonly AnimatorControllerParameter[] declared;

        public RuntimeAnimatorController(params AnimatorControllerParameter[] parameters)
        {
            declared = parameters ?? new AnimatorControllerParameter[0];
        }

        internal AnimatorControllerParameter[] Declared => declared;
    }

    /// <summary>Plays no animation: keeps the controller; the parameter values set on it go nowhere.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;

        /// <summary>The controller's parameters (copies, as Unity returns), empty without one.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (runtimeAnimatorController == null) return new AnimatorControllerParameter[0];
                AnimatorControllerParameter[] src = runtimeAnimatorController.Declared;
                var copy = new AnimatorControllerParameter[src.Length];
                for (int i = 0; i < src.Length; i++)
                    copy[i] = new AnimatorControllerParameter
                    {
                        name = src[i].name, type = src[i].type, defaultFloat = src[i].defaultFloat,
                        defaultInt = src[i].defaultInt, defaultBool = src[i].defaultBool,
                    };
                return copy;
            }
        }

        public void SetTrigger(string name) { }
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
    }

    /// <summary>A sound asset: a name; holds no samples.</summary>
    public sealed class AudioClip : Object
    {
        AudioClip() { }
    }

    /// <summary>Plays nothing.</summary>
    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
