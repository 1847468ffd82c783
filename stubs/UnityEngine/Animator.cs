// Stand-in for the engine's Animator: the controller's declared parameters, and parameter values held in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    // The game's creatures declare their animator parameters here.
    public class RuntimeAnimatorController : Object
    {
        /// <summary>
        /// Unity's RuntimeAnimatorController has no parameter list; here it holds the parameters
        /// that Animator.parameters copies.
        /// </summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
        readonly Dictionary<string, bool> m_triggers = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone() : new AnimatorControllerParameter[0];

        public void SetInteger(string name, int value) => m_ints[name] = value;
        public void SetTrigger(string name) => m_triggers[name] = true;
    }
}
