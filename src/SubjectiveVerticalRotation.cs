/*
 * Runs a rod-alignment test. Each frame it shows the rod, bar or image and the chosen background
 * from the shared Variables settings, and lets the user turn the rod with two speed axes. On
 * confirm it records the rod angle for the current target. NextSequence walks measureIndex through
 * Variables.angles and, in tilt mode, tiltIndex through Variables.headAngles, storing each answer
 * in resultsContainer and in the Variables result lists and sending results out. Start must run
 * NextSequence once, forced, to clear old results and set the first rod angle before any answer is
 * taken. The exercise ends by showing the final panel, sending results and parameters, and
 * quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SubjectiveVerticalRotation : MonoBehaviour
{
    /// <summary>
    /// Per-exercise display settings; GetParameters picks one entry from the parameters list for
    /// the current exercise.
    /// </summary>
    [System.Serializable]
    public class SubjectiveVerticalParameters
    {
        public Variables.Exercices exercice;
        public float rodLengths;
        public Color backgroundColor;
        /// <summary>
        /// Forward distance of RodPivot from its parent, applied every frame by SetSpecialRodScale.
        /// </summary>
        public float rodDistance = 1.49f;
    }

    [System.Serializable]
    public class Results
    {
        [System.Serializable]
        public class Result
        {
            /// <summary>
            /// Target head rotation from GetWantedHeadRotation in tilt mode; AddResult stores 0
            /// here.
            /// </summary>
            public float headTilt;
            public int sequenceIndex;
            /// <summary>
            /// Rod angle folded into [-90, 90] by NextSequence before it is stored.
            /// </summary>
            public float rodAngle;
            public float headAngle;
            public Result(float headTilt, int sequenceIndex, float rodAngle, float headAngle)
            {
                this.headTilt = headTilt;
                this.sequenceIndex = sequenceIndex;
                this.rodAngle = rodAngle;
                this.headAngle = headAngle;
            }
        }
        public List<Result> results = new List<Result>();

        /// <summary>
        /// Used in tilt mode, where the target tilt is stored next to the measured head angle.
        /// </summary>
        public void AddResultTiltMode(float headTilt, int sequenceIndex, float rodAngle, float headAngle)
        {
            UnityEngine.Debug.Log("Add new result : " + headTilt.ToString() + " " + sequenceIndex.ToString() + " " + rodAngle.ToString() + " " + headAngle.ToString());
            results.Add(new Result(headTilt, sequenceIndex, rodAngle, headAngle));
        }

        public void AddResult(int sequenceIndex, float rodAngle, float headAngle)
        {
            UnityEngine.Debug.Log("Add new result : " + sequenceIndex.ToString() + " " + rodAngle.ToString() + " " + headAngle.ToString());
            results.Add(new Result(0, sequenceIndex, rodAngle, headAngle));
        }

        /// <summary>
        /// Both getters project the list in insertion order, so index i of each refers to the same
        /// answer.
        /// </summary>
        public List<float> GetRodAngles()
        {
            return results.Select(x => x.rodAngle).ToList();
        }

        public List<float> GetHeadAngles()
        {
            return results.Select(x => x.headAngle).ToList();
        }
    }

    [Header("Settings")]
    public float speedFast = 10;
    public float speedLow = 1;
    /// <summary>
    /// +1 or -1, set from the sign of each new start angle by SetRodAngle; it scales the VVSD
    /// background spin and picks which arrow ShowArrows shows.
    /// </summary>
    public float rotationDirection = 1;
    public List<SubjectiveVerticalParameters> parameters = new List<SubjectiveVerticalParameters>();
    [HideInInspector]
    public int measureIndex = -1;
    [HideInInspector]
    public int tiltIndex = -1;
    public Results resultsContainer = new Results();
    public Transform RodObjects;
    public RectTransform RodPivot, VVSDBackgroundPivot;
    public Transform RFTBackgroundPivot;
    public Transform RFT_Box;
    public Transform RFT_Room;
    public RectTransform verticalBar, horizontalBar, verticalImage, horizontalImage, arrowsPivot;
    public UnityEngine.UI.Image turnLeftArrow, turnRightArrow;
    public Camera mainCamera;
    public Sprite[] rodImages;
    public bool isTestEnded = false;

    // Use this for initialization
    void Start ()
    {
        turnLeftArrow.gameObject.SetActive(false);
        turnRightArrow.gameObject.SetActive(false);

        measureIndex = -1;
        tiltIndex = 0;
        // The grid is sized on the angles and head angles that this test runs, which the menu may
        // have changed since the patient-management software sent its own.
        if (Variables.Instance.modeInclinaison)
            Variables.Instance.titledAngleResult = Variables.Instance.headAngles.Select(x => new float[Variables.Instance.angles.Count]).ToArray();
        
        NextSequence(true);
	}
	
	// Update is called once per frame
	void Update ()
    {
        // The head counts as in position when within half the tolerance of the target, e.g.
        // tolerance 4 and target 10 accept 8.1 to 11.9; outside tilt mode it always counts, and
        // the stimulus is hidden while it does not.
        bool tiltCorrect = Mathf.Abs(GetHeadAngle() - GetWantedHeadRotation()) < ((Variables.Instance.headAngleTolerance / 2.0F)) || !Variables.Instance.modeInclinaison;
        verticalBar.gameObject.SetActive((Variables.Instance.currentMode == Variables.Modes.VERTICAL) && (Variables.Instance.currentType == Variables.Types.ROD) && tiltCorrect);
        horizontalBar.gameObject.SetActive((Variables.Instance.currentMode == Variables.Modes.HORIZONTAL) && (Variables.Instance.currentType == Variables.Types.ROD) && tiltCorrect);
        verticalImage.gameObject.SetActive((Variables.Instance.currentMode == Variables.Modes.VERTICAL) && (Variables.Instance.currentType == Variables.Types.IMAGE) && tiltCorrect);
        horizontalImage.gameObject.SetActive((Variables.Instance.currentMode == Variables.Modes.HORIZONTAL) && (Variables.Instance.currentType == Variables.Types.IMAGE) && tiltCorrect);
        // With asservissement the rod objects follow the camera, otherwise they sit at the world
        // origin; resetting the local pose each frame keeps them on the parent's pose after
        // reparenting.
        RodObjects.SetParent(Variables.Instance.asservissement ? mainCamera.transform : null);
        RodObjects.localPosition = Vector3.zero; RodObjects.localEulerAngles = Vector3.zero;
        VVSDBackgroundPivot.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);
        // The VVSD background sits 1.5 units ahead plus the extra VVSD distance, e.g. 1.5 + 2 =
        // 3.5.
        VVSDBackgroundPivot.localPosition = (Vector3.forward * (1.5f + (Variables.Instance.currentExercice == Variables.Exercices.VVSD ? Variables.Instance.VVSDRodDistance : 0)));
        // Spins the background by rotationSpeed degrees per second, its direction flipped by
        // rotationDirection.
        VVSDBackgroundPivot.transform.localEulerAngles = new Vector3(0, 0, VVSDBackgroundPivot.transform.localEulerAngles.z + Variables.Instance.rotationSpeed * rotationDirection * Time.deltaTime);
        RFTBackgroundPivot.transform.localEulerAngles = new Vector3(0, 0, Variables.Instance.RFTAngle);
        RFT_Box.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.RFT && Variables.Instance.currentRFTType == Variables.RFTTypes.BOX);
        RFT_Room.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.RFT && Variables.Instance.currentRFTType == Variables.RFTTypes.ROOM);
        // Halves the rod along one axis, x in vertical mode and y in horizontal mode, when a rod
        // is shown and the RFT type is BOX.
        RodPivot.localScale = new Vector3((Variables.Instance.currentType == Variables.Types.ROD && Variables.Instance.currentRFTType == Variables.RFTTypes.BOX && Variables.Instance.currentMode == Variables.Modes.VERTICAL ? 0.5F : 1.0F), (Variables.Instance.currentType == Variables.Types.ROD && Variables.Instance.currentRFTType == Variables.RFTTypes.BOX && Variables.Instance.currentMode == Variables.Modes.HORIZONTAL ? 0.5F : 1.0F), 1.0F);
        SetSpecialRodScale();

        InputsListener();

        RodObjects.gameObject.SetActive(!isTestEnded);
    }

    void InputsListener()
    {
        // Axis values are summed, so holding both at full gives 10 * 1 + 1 * 1 = 11 degrees per
        // second with the defaults.
        float moveSpeed = speedFast * Input.GetAxis("MoveFast") + speedLow * Input.GetAxis("MoveSlow");

        // Mirrors the scene: reverses the background spin and negates the RFT frame angle.
        if (Input.GetKeyDown("i") || Input.GetKeyDown(KeyCode.Joystick1Button3))
        {
            Variables.Instance.rotationSpeed = -Variables.Instance.rotationSpeed;
            Variables.Instance.RFTAngle = -Variables.Instance.RFTAngle;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Debug.Log("Escape button pressed");
            CloseApplication();
        }
        // Not forced, so the answer is only taken while the head tilt is accepted.
        if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Joystick1Button0))
        {
            NextSequence();
        }

        RotateRod(moveSpeed);
    }

    /// <summary>
    /// Saves the answer for the current measure, if any, then advances to the next one; forced
    /// skips the head tilt check, which Start needs for the first step.
    /// </summary>
    void NextSequence(bool forced = false)
    {
        bool tiltCorrect = Mathf.Abs(GetHeadAngle() - GetWantedHeadRotation()) < ((Variables.Instance.headAngleTolerance / 2.0F)) || !Variables.Instance.modeInclinaison;
        if((tiltCorrect)|| forced)
        { 
            // A negative index means no rod has been shown yet, so there is nothing to save and
            // old results are cleared instead.
            if (measureIndex >= 0)
            {
                float rodAngle = GetRodAngle();
                // Folds readings half a turn apart onto one value in [-90, 90], e.g. 120 becomes
                // -60 and -100 becomes 80.
                if(rodAngle > 90f)
                {
                    rodAngle -= 180f;
                }
                if(rodAngle < -90f)
                {
                    rodAngle += 180f;
                }
                Debug.Log(String.Format("index angle : {0} , index head : {1}", measureIndex, tiltIndex));
                if (Variables.Instance.modeInclinaison)
                {
                    // The grid made in Start has one row per head angle and one column per rod
                    // angle, so tiltIndex and measureIndex address this answer's cell.
                    resultsContainer.AddResultTiltMode(GetWantedHeadRotation(), measureIndex, rodAngle, GetHeadAngle());

                    // the question has been answered, we save it
                    Variables.Instance.titledAngleResult[tiltIndex][measureIndex] = rodAngle;

                    // Results are sent after every answer, not only at the end.
                    Variables.Instance.SendResultsToGP(); 
                }
                else
                {
                    resultsContainer.AddResult(measureIndex, rodAngle, GetHeadAngle());
                    // Outside tilt mode answers are appended as [rodAngle, headAngle] pairs in
                    // answer order.
                    Variables.Instance.angleResult.Add(new float[] { rodAngle, GetHeadAngle() });
                    Debug.Log(String.Format("{0},{1} added to AngleResult {2}", rodAngle, GetHeadAngle(), Variables.Instance.angleResult));

                    Variables.Instance.SendResultsToGP();
                }
            }
            else
            {
                resultsContainer.results.Clear();
            }

            measureIndex++;

            // Wraps to the first rod angle and moves to the next head angle, e.g. with 3 angles
            // the fourth step sets tiltIndex to 1 and measureIndex to 0.
            if (measureIndex >= Variables.Instance.angles.Count)
            {
                tiltIndex++;
                measureIndex = 0;
            }
            // Without tilt mode one pass through the angles ends the test; with it, one pass per
            // head angle, e.g. 3 angles and 2 head angles give 6 answers.
            if ((!Variables.Instance.modeInclinaison && tiltIndex > 0) || (Variables.Instance.modeInclinaison && tiltIndex >= Variables.Instance.headAngles.Count))
            {
                EndOfExercise();
            }
            if (measureIndex < Variables.Instance.angles.Count)
            {
                // The start angle also sets rotationDirection, which ShowArrows reads next.
                rotationDirection = SetRodAngle(Variables.Instance.angles[measureIndex]);
            }

            if (Variables.Instance.showArrows && measureIndex < Variables.Instance.angles.Count)
            {
                // Stops any running fade so only one arrow animation drives the pivot at a time.
                if (C_ShowArrows != null)
                    StopCoroutine(C_ShowArrows);
                C_ShowArrows = StartCoroutine(ShowArrows(Variables.Instance.angles[measureIndex]));
            }
        }
    }

    Coroutine C_ShowArrows;
    /// <summary>
    /// Points a turn arrow along the rod's start angle, holds it fully visible for one second,
    /// fades it out over the next as Clamp01(time) falls from 1 to 0, then returns the pivot to
    /// RodPivot with a zero pose.
    /// </summary>
    IEnumerator ShowArrows(float angle = 0)
    {
        // Parented to RodObjects rather than RodPivot so the arrow stays at the start angle while
        // the user turns the rod.
        arrowsPivot.transform.SetParent(RodObjects);
        // A start angle of 20 gives -20 in vertical mode and 70 in horizontal mode.
        arrowsPivot.localEulerAngles = Vector3.forward * (-angle + (Variables.Instance.currentMode == Variables.Modes.VERTICAL? 0 : 90));
        (rotationDirection < 0 ? turnLeftArrow : turnRightArrow).gameObject.SetActive(false);
        // A positive direction shows the left arrow and a negative one the right; the other arrow
        // is hidden first.
        var arrow = rotationDirection > 0 ? turnLeftArrow : turnRightArrow;
        arrow.gameObject.SetActive(true);
        var arrowColor = new Color(0.83F, 0.49F, 0.03F);
        for (float time = 2.0F; time > 0.0F; time -= Time.deltaTime)
        {
            arrow.color = arrowColor * new Color(1, 1, 1, Mathf.Clamp01(time));
            yield return new WaitForEndOfFrame();
        }
        arrow.color = arrowColor;
        arrow.gameObject.SetActive(false);
        arrowsPivot.transform.SetParent(RodPivot.transform);
        arrowsPivot.transform.localPosition = Vector3.zero;
        arrowsPivot.transform.localEulerAngles = Vector3.zero;
        // Cleared so NextSequence knows no fade is running.
        C_ShowArrows = null;
    }

    /// <summary>
    /// Sends results and parameters before quitting; reached from Escape and from the quit button.
    /// </summary>
    public void CloseApplication()
    {
        Debug.Log("Application closing");
        RefreshGPValues();
        Application.Quit();
    }

    void EndOfExercise()
    {
        Debug.Log(String.Format(" index = {0} head angle count {1}", tiltIndex, Variables.Instance.headAngles.Count));
        Debug.Log("End of exercice called !");
        // Makes Update hide the rod objects from the next frame.
        isTestEnded = true;
        UIManager.Instance.finalResultPanel.SetActive(true);
        RefreshGPValues();

        Application.Quit();
    }


    void RefreshGPValues()
    {
        Variables.Instance.SendResultsToGP();
        Variables.Instance.SendParamsToGP();
    }


    /// <summary>
    /// RFT in ROOM form uses the last entry of parameters; any other case takes the first entry for
    /// the current exercise, and List.Find returns null when there is none, so one must exist.
    /// </summary>
    SubjectiveVerticalParameters GetParameters()
    {
        if(Variables.Instance.currentExercice == Variables.Exercices.RFT && Variables.Instance.currentRFTType == Variables.RFTTypes.ROOM)
        {
            return parameters[parameters.Count - 1];
        }
        return parameters.Find(x => x.exercice == Variables.Instance.currentExercice);
    }

    void SetSpecialRodScale()
    {
        RodPivot.localPosition = new Vector3(0, 0, GetParameters().rodDistance); ;
        if (Variables.Instance.currentExercice == Variables.Exercices.VVSD)
        {
            // E.g. rodLengths 1 and VVSDRodDistance 1.5 give 3 / 6 = 0.5; with distance 0 the
            // length is used unchanged.
            float scale = (2 * ((1.5f) * GetParameters().rodLengths) / (3 + 2 * Variables.Instance.VVSDRodDistance)); //The background is further away of the rod, so we need to adjust the rod size in relation to the camera bubble
            verticalBar.localScale = new Vector3(1, scale, 1);
            horizontalBar.localScale = new Vector3(1, scale, 1);
            return;
        }
        verticalBar.localScale = new Vector3(1, GetParameters().rodLengths, 1);
        horizontalBar.localScale = new Vector3(1, GetParameters().rodLengths, 1);
    }

    /// <summary>
    /// Stores the angle negated in z so GetRodAngle reads it back, and returns +1 for a positive
    /// angle or -1 for zero and negative ones.
    /// </summary>
    int SetRodAngle(float angle)
    {
        RodPivot.localEulerAngles = -Vector3.forward * angle;
        if (angle > 0)
            return 1;
        return -1;
    }

    void RotateRod(float deltaAngle)
    {
        // Adds deltaAngle degrees per second to the current reading, e.g. 10 with deltaAngle 11
        // over 0.1 s becomes 11.1.
        RodPivot.localEulerAngles = new Vector3(0, 0, -GetRodAngle() - deltaAngle * Time.deltaTime);
    }

    /// <summary>
    /// Wraps any angle into (-180, 180], e.g. 270 becomes -90 and -180 becomes 180.
    /// </summary>
    float EulerToAngle(float euler)
    {
        while (euler <= -180)
            euler += 360;
        while (euler > 180)
            euler -= 360;
        return euler;
    }

    public float GetRodAngle()
    {
        // Negating z gives rod and head angles one sign convention, matching SetRodAngle and
        // RotateRod.
        return EulerToAngle(-RodPivot.localEulerAngles.z);
    }

    public float GetHeadAngle()
    {
        return EulerToAngle(-mainCamera.transform.localEulerAngles.z);
    }

    /// <summary>
    /// Full width of the accepted head band; callers halve it, so outside tilt mode it is plus or
    /// minus 1 degree.
    /// </summary>
    public float GetTolerance()
    {
        if (Variables.Instance.modeInclinaison)
            return Variables.Instance.headAngleTolerance;
        return 2.0F;
    }

    public float GetWantedHeadRotation()
    {
        // The target is 0 unless communication is established, tilt mode is on and tiltIndex is
        // still within headAngles.
        if (Solvira.PatientManager.Communication.CommunicationEtablished && tiltIndex < Variables.Instance.headAngles.Count)
        {
            if (!Variables.Instance.modeInclinaison)
                return 0;
            return Variables.Instance.headAngles[tiltIndex];
        }
        return 0;
    }
}
