// Stand-in for the TextMesh Pro text and dropdown components (third-party asset, not rebuilt): they hold values, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private Color m_fontColor = Color.white;

        public string text { get => m_text; set => m_text = value; }
        public Color color { get => m_fontColor; set => m_fontColor = value; }
    }

    /// <summary>A dropdown: a list of options and the selected index.</summary>
    public class TMP_Dropdown : MonoBehaviour
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }

        /// <summary>Called with the new index when the user (or code through value) changes the selection.</summary>
        public class DropdownEvent
        {
            private readonly List<Action<int>> m_Listeners = new List<Action<int>>();

            public void AddListener(Action<int> call) => m_Listeners.Add(call);
            public void RemoveListener(Action<int> call) => m_Listeners.Remove(call);
            public void RemoveAllListeners() => m_Listeners.Clear();

            public void Invoke(int value)
            {
                foreach (Action<int> call in m_Listeners.ToArray()) call(value);
            }
        }

        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();

        public List<OptionData> options { get => m_Options; set => m_Options = value ?? new List<OptionData>(); }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>Setting it (kept within the options when there are any) notifies onValueChanged when it changes.</summary>
        public int value
        {
            get => m_Value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options) this.options.Add(new OptionData(option));
        }

        private void SetValue(int input, bool notify)
        {
            if (options.Count > 0) input = Math.Clamp(input, 0, options.Count - 1);
            if (input == m_Value) return;
            m_Value = input;
            if (notify) onValueChanged.Invoke(m_Value);
        }
    }
}
