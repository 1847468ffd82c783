// Stand-in for the engine's UnityEngine.EventSystems: UIBehaviour base and the current EventSystem with its selection.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        GameObject m_selected;

        public static EventSystem current
        {
            get { s_systems.RemoveAll(s => s == null); return s_systems.Count > 0 ? s_systems[0] : null; }
            set { if (value == null) return; s_systems.Remove(value); s_systems.Insert(0, value); }
        }

        public GameObject currentSelectedGameObject => m_selected;
        /// <summary>
        /// Only stores the object; Unity also sends deselect and select events to the old and new
        /// selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => m_selected = selected;

        protected virtual void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected virtual void OnDisable() { s_systems.Remove(this); }
    }
}
