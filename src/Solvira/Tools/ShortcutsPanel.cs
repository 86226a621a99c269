/*
 * Shows a carousel of the project's shortcut sprites. One toggle is built under the container for
 * each sprite. Choosing a toggle, or stepping Left or Right, shows that sprite in the main image.
 * The panel starts closed, and selection wraps around at both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal.UI;
using Solvira.PatientManager;

namespace Solvira.Tools
{
    public class ShortcutsPanel : MonoBehaviour
    {
        public Transform container;
        public Toggle template;
        public Image mainImage;
        public GameObject mainPanel;
        private int _selected = 0;
        List<Toggle> _instanciatedToggles = new List<Toggle>();

        List<Sprite> Sprites => Projects.GetProject().PackageData.shortcuts_sprites;
        void Start()
        {
            Close();
            Refresh();
        }

        void Refresh()
        {
            //Destroy previous images
            for (int i = container.childCount - 1; i >= 0; i--)
            {
                // Children are removed from the last to the first, and DestroyImmediate takes
                // effect at once, so childCount shrinks while the loop runs.
                DestroyImmediate(container.GetChild(i).gameObject);
            }

            //No image? No shortcut panel..
            if (Sprites.Count == 0)
                return;

            _selected = 0;

            //Create new images
            _instanciatedToggles.Clear();

            for (int i = 0; i < Sprites.Count; i++)
            {
                int index = i;
                var toggle = Instantiate(template, container);
                // index is copied on each pass so each listener captures its own value and not the
                // shared loop variable.
                toggle.onValueChanged.AddListener((isOn) => { if (isOn) Select(index); });
                _instanciatedToggles.Add(toggle);
            }
            //Select first
            _instanciatedToggles[_selected].isOn = true;
        }

        public void Open()
        {
            mainPanel.SetActive(true);
        }
        public void Close()
        {
            mainPanel.SetActive(false);
        }

        public void Left()
        {
            Select(_selected - 1);
        }
        public void Right()
        {
            Select(_selected + 1);
        }

        public void Select(int index)
        {
            // Adding Count before the modulo keeps negative steps in range. With 3 sprites, Left
            // from 0 gives (-1 + 3) % 3 = 2, and Right from 2 gives 5 % 3 = 2, then wraps to 0
            // from there.
            _selected = (index + Sprites.Count) % Sprites.Count;

            // Turning the toggle on fires its listener, which calls Select again with the same
            // index. That call finds the toggle already on and only sets the sprite, so the
            // recursion ends.
            if (_instanciatedToggles[_selected].isOn == false)
                _instanciatedToggles[_selected].isOn = true;
            mainImage.sprite = Sprites[_selected];
        }
    }
}
