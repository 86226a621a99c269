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
        private long lastUpdateFrame;
		private List<KeyCode> _pressed = new List<KeyCode>();
		private List<KeyCode> _pressedPrevious = new List<KeyCode>();

		public UnblockingInput()
		{
            // Static, but recomputed on every construction from the number of KeyCode names.
            s_keycodeCount = Enum.GetValues(typeof(KeyCode)).Length;
            this.Update();
		}

        /// <summary>Update the input for the current frame</summary>
		private void Update()
		{
			if (lastUpdateFrame != Time.frameCount)
			{
				// Takes a copy of the previous set before this pass changes the current one, so
				// down and up can be told apart.
				_pressedPrevious = new List<KeyCode>(_pressed);
				foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
				{
					if (Input.GetKey(k))
					{
						if (!_pressed.Contains(k))
						{
							_pressed.Add(k);
						}
					}
					else if (_pressed.Contains(k))
					{
						_pressed.Remove(k);
					}
				}
				lastUpdateFrame = Time.frameCount;
			}
		}

        /// <summary>Return true if the key start being pressed this frame</summary>
		public bool GetKeyDown(KeyCode keyCode)
		{
			this.Update();
			return _pressed.Contains(keyCode) && !_pressedPrevious.Contains(keyCode);
		}

        /// <summary>Return true if the key is pressed this frame</summary>
		public bool GetKey(KeyCode keyCode)
		{
			this.Update();
			return _pressed.Contains(keyCode);
		}
		
        /// <summary>Return true if the key stop being pressed this frame</summary>
		public bool GetKeyUp(KeyCode keyCode)
		{
			this.Update();
			return !_pressed.Contains(keyCode) && _pressedPrevious.Contains(keyCode);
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
