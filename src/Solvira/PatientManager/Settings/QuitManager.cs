/*
 * A persistent singleton that counts play time in LateUpdate, with the count started and stopped
 * by Communication's play, pause, stop and quit events. When communication is established and a
 * positive SESSION_DURATION parameter exists, it quits the application once elapsed seconds reach
 * that value, and it invokes OnBeforeQuit first.
 */
using UnityEngine;

namespace Solvira.PatientManager.Settings
{
	public class QuitManager : PersistentSingleton<QuitManager>
	{
		public bool playOnAwake = true;
		public UnityEngine.Events.UnityEvent OnBeforeQuit = new UnityEngine.Events.UnityEvent();

		private float _elapsedTime;
		private bool _isPlaying;

		public static float ElapsedTime
		{
			get
			{
				// With no instance, reports 0 elapsed and playing as true.
				return Instance?._elapsedTime ?? 0f;
			}
		}

		public static bool IsPlaying
		{
			get
			{
				return Instance?._isPlaying ?? true;
			}
		}

		public static int SessionDuration
		{
			get
			{
				try
				{
					if (LimitedSessionDuration)
					{
						return GPv3.GetParameter<int>("SESSION_DURATION");
					}
				}
				catch (System.Exception)
				{
				}

				// -1 means unlimited; it is also returned when reading the parameter throws.
				return -1;
			}
		}

		public static float RemainingTime
		{
			get
			{
				// Example: a duration of 300 with 120.5 s elapsed gives 179.5; an unlimited
				// duration (-1) is clamped to 0.
				return Mathf.Max(SessionDuration - Instance._elapsedTime, 0);
			}
		}

		public static bool LimitedSessionDuration
		{
			get
			{
				return Instance && Communication.CommunicationEtablished && GPv3.ExistsAsParameter("SESSION_DURATION") && GPv3.GetParameter<int>("SESSION_DURATION") > 0;
			}
		}

		protected override void Awake()
		{
			base.Awake();

			// The playing state comes from playOnAwake until the first Play or Pause event.
			_isPlaying = playOnAwake;

			Communication.OnPlay.AddListener(Play);
			Communication.OnPause.AddListener(Pause);
			Communication.OnStop.AddListener(Quit);
			Communication.OnQuit.AddListener(Quit);
		}

		private void LateUpdate()
		{
			if (_isPlaying)
			{
				_elapsedTime += Time.deltaTime;
			}

			if (LimitedSessionDuration)
			{
				// Elapsed time is summed from Time.deltaTime, so SESSION_DURATION is compared as
				// seconds.
				if (_elapsedTime >= QuitManager.SessionDuration)
				{
					Quit();
				}
			}

			debug_limitedSessionDuration = LimitedSessionDuration;
			debug_sessionDuration = QuitManager.SessionDuration;
		}

		public static void Play()
		{
			Debug.Log("[QuitManager] Play");
			if (Instance)
			{
				Instance._isPlaying = true;
			}
		}

		public static void Pause()
		{
			Debug.Log("[QuitManager] Pause");
			if (Instance)
			{
				Instance._isPlaying = false;
			}
		}

		public static void Quit()
		{
			Debug.Log("[QuitManager] Quit");

			if (Instance)
			{
				Instance._isPlaying = false;
				// Listeners run before Application.Quit is requested.
				Instance.OnBeforeQuit.Invoke();
			}

			Application.Quit();
		}

		// debug purpose only
		private bool debug_limitedSessionDuration;
		private int debug_sessionDuration;
	}
}
