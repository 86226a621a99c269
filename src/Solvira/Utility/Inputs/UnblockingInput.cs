using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.Utility.Inputs
{
    /// <summary>
    /// Tracks key transitions itself, refreshing at most once per frame, so calls
    /// within a frame see the same snapshot.
    /// </summary>
    public class UnblockingInput
    {
		private static int s_keycodeCount;
        private long lastUpdateTime;
		private List<KeyCode> s_pressed = new List<KeyCode>();
		private List<KeyCode> s_pressedPrevious = new List<KeyCode>();

		public UnblockingInput()
		{
            // Static, but recomputed on every construction from the number of KeyCode names.
            s_keycodeCount = Enum.GetValues(typeof(KeyCode)).Length;
            this.Update();
		}

        /// <summary>Update the input for the current frame</summary>
		private void Update()
		{
			if (lastUpdateTime != Time.frameCount)
			{
				// Takes a copy of the previous set before this pass changes the current one, so
				// down and up can be told apart.
				s_pressedPrevious = new List<KeyCode>(s_pressed);
				foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
				{
					if (Input.GetKey(k))
					{
						if (!s_pressed.Contains(k))
						{
							s_pressed.Add(k);
						}
					}
					else if (s_pressed.Contains(k))
					{
						s_pressed.Remove(k);
					}
				}
				lastUpdateTime = Time.frameCount;
			}
		}

        /// <summary>Return true if the key start being pressed this frame</summary>
		public bool GetKeyDown(KeyCode keyCode)
		{
			this.Update();
			return s_pressed.Contains(keyCode) && !s_pressedPrevious.Contains(keyCode);
		}

        /// <summary>Return true if the key is pressed this frame</summary>
		public bool GetKey(KeyCode keyCode)
		{
			this.Update();
			return s_pressed.Contains(keyCode);
		}
		
        /// <summary>Return true if the key stop being pressed this frame</summary>
		public bool GetKeyUp(KeyCode keyCode)
		{
			this.Update();
			return !s_pressed.Contains(keyCode) && s_pressedPrevious.Contains(keyCode);
		}

		public bool IsControlPressed()
		{
			this.Update();
			// GetKey refreshes again, but inside the same frame that refresh does nothing.
			return GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl);
		}

		public bool IsShiftPressed()
		{
			this.Update();
			return GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
		}

		public bool IsAltPressed()
		{
			this.Update();
			return GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt);
		}
	}
}
