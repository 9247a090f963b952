// Stand-in for Unity's UI (UnityEngine.UI.Button) and TextMesh Pro (TMPro): not Unity itself, only the members
// that NetworkUIDemo and the example call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call) => listeners.Add(call);

            public void Invoke() => listeners.ForEach(call => call());
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
    }
}

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public List<OptionData> options { get; } = new List<OptionData>();
        /// <summary>
        /// Set without clamping here; TMP_Dropdown clamps the value to the option indices and
        /// raises onValueChanged.
        /// </summary>
        public int value { get; set; }

        public void ClearOptions()
        {
            options.Clear();
            value = 0;
        }

        public void AddOptions(List<OptionData> options) => this.options.AddRange(options);
    }
}
