/*
 * Collects log messages in a static dictionary keyed by type, content and the stack trace at the
 * call, so the same message logged again from the same place raises a counter instead of adding an
 * entry. Update toggles the panel with the project's console key, falling back to Quote, and while
 * the panel is shown builds one row per frame for the next undisplayed log, stacking rows downward
 * by measured text height. Each row's count label is kept on its log so later AddLog calls can
 * refresh the count in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solvira.Tools;

using UnityEngine;
using UnityEngine.UI;

namespace Solvira.Utility
{
	public class InGameConsole : MonoBehaviour
	{
		public GameObject mainPanel;
		public RectTransform template;
		public Transform container;

		private int _displayedLogCount = 0;
		public KeyCode shortcut => Projects.GetProject()?.PackageData?.console_keycode ?? KeyCode.Quote;

		public static Dictionary<string, LogStruct> logs = new Dictionary<string, LogStruct>();

		public enum LogType
		{
			LOG,
			WARNING,
			ERROR
		}

		void Start()
		{
			for (int i = container.childCount - 1; i >= 0; i--) //Clean logs in the gui
			{
				DestroyImmediate(container.GetChild(i).gameObject);
			}
		}

		void Update()
		{
			if (Input.GetKeyDown(shortcut))
			{
				mainPanel.SetActive(!mainPanel.activeSelf);
			}

			if (mainPanel.activeSelf && _displayedLogCount < logs.Count)
			{
				// Takes the next entry by its position in the dictionary's enumeration; only one
				// row is built per frame.
				LogStruct log = logs.Values.ToList()[_displayedLogCount];

				RectTransform entry = Instantiate(template, container);

				Text text = entry.transform.Find("Label").GetComponent<Text>();
				text.text = log.content;

				Text countText = entry.transform.Find("Count/Label")?.GetComponent<Text>();
				countText.text = log.CountString;

				log.textCountComponent = countText;
				// The count badge stays hidden while a message has been seen only once.
				log.textCountComponent.transform.parent.gameObject.SetActive(log.count > 1);

				float height = GetTextHeight(text, text.text) + 4.0f;

				// Measured 14 plus the 4 padding gives 18, raised here to 24; the offset then
				// advances by 24 + 8 = 32.
				height = Mathf.Max(height, 24.0f); // Default size

				entry.localPosition = new Vector2(0.0f, -_offset);
				entry.sizeDelta = new Vector2(0, height);
				entry.anchoredPosition = new Vector2(0, -_offset);
				_offset += height + 8.0f;

				container.GetComponent<RectTransform>().sizeDelta = new Vector2(0.0f, _offset);
				_displayedLogCount++;
			}
		}

		/// <summary>
		/// Running top position for the next row, starting with 4 units of padding.
		/// </summary>
		private float _offset = 4.0f;

		internal static void AddLog(string content, LogType type)
		{
			// The full stack trace goes into the key, so one message from two call sites stays as
			// two entries.
			LogStruct log = new LogStruct(content, type, new System.Diagnostics.StackTrace(true).ToString());

			if (logs.ContainsKey(log.validationKey))
			{
				logs[log.validationKey].count++;

				// The label is only set once the row has been displayed; before then only the
				// count changes.
				if (logs[log.validationKey].textCountComponent)
				{
					logs[log.validationKey].textCountComponent.text = logs[log.validationKey].CountString;
					logs[log.validationKey].textCountComponent.transform.parent.gameObject.SetActive(logs[log.validationKey].count > 1);
				}
			}
			else
			{
				logs.Add(log.validationKey, log);
			}
		}

		private float GetTextHeight(Text textComponent, string message)
		{
			var generator = new TextGenerator();
			var settings = textComponent.GetGenerationSettings(textComponent.rectTransform.rect.size);
			return generator.GetPreferredHeight(message, settings);
		}

		[Serializable]
		public class LogStruct
		{
			public string content;
			public LogType logType;
			public string validationKey;
			public int count;
			public Text textCountComponent;

			public LogStruct(string content, LogType logType, string validationKey)
			{
				this.content = content;
				this.logType = logType;
				this.validationKey = logType.ToString() + "\n" + content + "\n" + validationKey;
				this.count = 1;
				this.textCountComponent = null;
			}

			public string CountString
			{
				get
				{
					// Counts of 10000 or more display as "9999+".
					if (count >= 10000)
					{
						return "9999+";
					}
					return count.ToString();
				}
			}
		}
	}
}
