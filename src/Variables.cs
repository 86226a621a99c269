/*
 * A singleton that lives across scene loads and holds the exercise settings and measures shared by
 * the menu and the exercises. Awake picks the exercise from the project index, keeps the first
 * instance and registers one handler on the communication initialization and parameters-update
 * events. That handler reads the stored parameters through GPv3, rebuilds the result arrays and
 * flags the waiting panel to be hidden on the next Update. SendParamsToGP and SendResultsToGP push
 * values the other way, following each set with an update call of the same name, and the Try
 * helpers log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Solvira.Tools;
using Solvira.PatientManager;

[ExecuteInEditMode]
public class Variables : MonoBehaviour
{
    /// <summary>
    /// List all the differents exercices.
    /// </summary>
    public enum Exercices
    {
        VVS,
        VVSD,
        RFT
    }
    /// <summary>
    /// Represente the orientation of the ROD/Image.
    /// </summary>
    public enum Modes
    {
        VERTICAL,
        HORIZONTAL
    }

    /// <summary>
    /// Used only in RFT to define the type of environnement.
    /// </summary>
    public enum RFTTypes
    {
        BOX,
        ROOM
    }

    /// <summary>
    /// Represent the display mode for the RFT mode.
    /// If set to Rod, display a Rod or an image (if not in Rod mode).
    /// If set to Image, display a full image around the user.
    /// </summary>
    public enum Types
    {
        ROD,
        IMAGE,
    }

    /// <summary>
    /// This wrapper lets JsonUtility, which needs an object at the top level, parse a bare JSON
    /// array; ToString prints it as "[1.5, 2]".
    /// </summary>
    private class ArrayObject
    {
        public float[] array;
        public override string ToString()
        {
            return "[" + String.Join(", ", array) + "]";
        }
    }

    #region Attributes

    /// <summary>
    /// Set by the Awake of the first instance; Instance returns null before that runs.
    /// </summary>
    private static Variables _instance;

    #region Exercices selection

    public Exercices currentExercice;

    #endregion

    #region Reglages

    #region VVSD 
    
    [Range(0.0F, 50.0F)]
    public float rotationSpeed = 25F;

    [Range(0,4)]
    public int VVSDRodDistance = 1;

    #endregion

    [Range(-90, 90)]
    public float RFTAngle = 18;

    #endregion

    /// <summary>
    /// inputAngles and angles each get their own list read from "angles", so later edits to angles
    /// leave inputAngles unchanged.
    /// </summary>
    public List<float> inputAngles = new List<float>();

    #region List of measures
    public List<float> angles = new List<float>();
    #endregion

    #region Modes
    public Modes currentMode; // Selectionner selon le menu

    public Types currentType;

    public RFTTypes currentRFTType; // Used only in RFT to define the type of environnement.
    #endregion

    #region Parametres

    public bool asservissement;
    public bool showArrows;

    #region Inclinaison

    public List<float> headAngles = new List<float>();
    public float headAngleTolerance = 4;
    public bool modeInclinaison;

    /// <summary>
    /// ArrayAngleTitle
    /// </summary>
    public float[][] titledAngleResult;

    #endregion

    #endregion

    public int imageIndex;

    /// <summary>
    /// UIManagerMenu.Start clears this when it skips filling the widgets because of a gp.lock file.
    /// </summary>
    public bool isFirstLoading = true;

    #endregion
    #region Measured variables
    public List<float[]> angleResult;
    #endregion

    #region Getters

    public static Variables Instance
    {
        get { return _instance; }
    }
    #endregion
    #region Setters
    #endregion

    #region Unity Methods

    void Awake()
    {
        // The project index is cast straight to Exercices, so 0, 1 and 2 give VVS, VVSD and RFT;
        // this runs before the singleton check, so a duplicate sets it too before it is destroyed.
        this.currentExercice = (Exercices)(Projects.GetProjectIndex());
        Debug.Log("Exercice set to : " + currentExercice.ToString());
        // The first instance becomes Instance, and a later copy destroys its own GameObject and
        // stops there.
        if (_instance == null || _instance == this)
            _instance = this;
        else
        {
            Destroy(this.gameObject);
            return;
        }

        // Only a kept instance reaches this point, so it alone survives scene loads and registers
        // the handler below.
        DontDestroyOnLoad(this.gameObject);

        // When communication initialises, and when parameters are updated, stored parameters
        // overwrite the inspector values. A default applies only where the read throws.
        UnityEngine.Events.UnityAction readParameters = () => {
            if (currentExercice == Exercices.VVSD)
            {
                // Exercise-specific keys are read only for their own exercise, so a VVS run keeps
                // the inspector values for speed, distance, RFT type and RFT angle.
                this.rotationSpeed = TryGetParameter<float>("rotationSpeed", 0.0f);
                this.VVSDRodDistance = TryGetParameter<int>("VVSDRodDistance", 0);
            }
            if (currentExercice == Exercices.RFT)
            {
                // Stored ints are cast to enums by position: rftTypes 1 gives ROOM, and modes 1
                // gives HORIZONTAL.
                this.currentRFTType = (RFTTypes)(TryGetParameter<int>("rftTypes", 0));
                this.RFTAngle = TryGetParameter<float>("RFTAngle", 0.0f);
            }
            
            this.currentMode = (Modes)(TryGetParameter<int>("modes", 0));
            // This key spelling must stay the same as in SendParamsToGP, or a value written there
            // would not be read back here.
            this.asservissement = TryGetParameter<bool>("asservissemment", false);
            this.showArrows = TryGetParameter<bool>("showArrows", false);
            this.currentType = (Types)(TryGetParameter<int>("type", 0));
            this.imageIndex = TryGetParameter<int>("imageIndex", 0);
            this.inputAngles = GetFloatListParameter("angles");
            this.angles = GetFloatListParameter("angles");
            this.headAngles = GetFloatListParameter("headAngles");
            // & inclinaison
            this.modeInclinaison = TryGetParameter<bool>("inclinaisonMode", false);
            // With inclinaison off, headAngles becomes a single 0 entry whatever was stored, so
            // later code sees exactly one head angle.
            if (!(this.modeInclinaison == true))
            {
                this.headAngles = new List<float>(new float[1] { 0 });
            }
            this.headAngleTolerance = TryGetParameter<float>("headAngleTolerance", 0);

            // result
            if (this.modeInclinaison == true)
            {
                // Rows match head angles and columns match measure angles, all starting at 0: 2
                // head angles and 3 angles give a 2×3 grid.
                this.titledAngleResult = new float[this.headAngles.Count][];
                for (int i = 0; i < this.titledAngleResult.Length; i++)
                {
                    this.titledAngleResult[i] = new float[this.angles.Count];
                    for (int j = 0; j < this.titledAngleResult[i].Length; j++)
                    {
                        this.titledAngleResult[i][j] = 0;
                    }
                }
            }
            else
            {
                this.angleResult = new List<float[]>();
            }
            // The null-conditional skips the slider updates when UIManager.Instance is null.
            UIManager.Instance?.Slider_backgroundSize.SetValue(this.VVSDRodDistance);
            UIManager.Instance?.Slider_tolerence.SetValue(this.headAngleTolerance);

            // This only sets a flag; the next Update hides the panel and clears the flag.
            this.needToRemovePanel = true;

            };
        Solvira.PatientManager.Communication.OnInitialization.AddListener(readParameters);
        Solvira.PatientManager.Communication.OnParametersUpdate.AddListener(readParameters);

        Debug.Log("Exercice is " + currentExercice.ToString());
    }

    [SerializeField] private GameObject WaitingPanel;
    /// <summary>
    /// The flag is serialized, so setting it in the inspector also hides the panel on the next
    /// frame.
    /// </summary>
    [SerializeField] private bool needToRemovePanel;

    void Update()
    {
        if (needToRemovePanel)
        {
            this.WaitingPanel.SetActive(false);
            this.needToRemovePanel = false;
        }
    }




    #endregion

    #region Methods

    public void SendResultsToGP()
    {
        // Inclinaison mode sends the head-angle by angle grid, and otherwise the list of
        // per-measure arrays, both under "angleResult".
        if (this.modeInclinaison)
        {
            TrySetResult<object>("angleResult", this.titledAngleResult);
            Communication.UpdateResults("angleResult");
        }
        else
        {
            TrySetResult<object>("angleResult", this.angleResult);
            Communication.UpdateResults("angleResult");
        }
    }

    public void SendParamsToGP()
    {
        // VVSD sends speed, distance and type; RFT sends its type and angle; and every exercise
        // except RFT sends modes.
        if (currentExercice == Exercices.VVSD)
        {
            TrySetParameter("rotationSpeed", this.rotationSpeed);
            Communication.UpdateParameters("rotationSpeed");
            TrySetParameter("type", (int)this.currentType);
            Communication.UpdateParameters("type");
            TrySetParameter("VVSDRodDistance", this.VVSDRodDistance);
            Communication.UpdateParameters("VVSDRodDistance");
        }
        if (currentExercice == Exercices.RFT)
        {
            TrySetParameter("rftTypes", (int)this.currentRFTType);
            Communication.UpdateParameters("rftTypes");
            TrySetParameter("RFTAngle", this.RFTAngle);
            Communication.UpdateParameters("RFTAngle");
        }
        else
        {
            TrySetParameter("modes", (int)this.currentMode);
            Communication.UpdateParameters("modes");
        }
        TrySetParameter("asservissemment", this.asservissement);
        Communication.UpdateParameters("asservissemment");
        TrySetParameter("showArrows", this.showArrows);
        Communication.UpdateParameters("showArrows");


        TrySetParameter<object>("angles", this.angles);
        Communication.UpdateParameters("angles");
        TrySetParameter<object>("headAngles", this.headAngles);
        Communication.UpdateParameters("headAngles");
        TrySetParameter<bool>("inclinaisonMode", this.modeInclinaison);
        Communication.UpdateParameters("inclinaisonMode");
        TrySetParameter("headAngleTolerance", this.headAngleTolerance);
        Communication.UpdateParameters("headAngleTolerance");
    }

    T TryGetParameter<T>(string name, T defaultValue = default)
    {
        try
        {
            // Any exception is logged with the parameter name and turned into defaultValue, so the
            // caller always gets a value.
            return GPv3.GetParameter<T>(name);
        }
        catch (Exception e)
        {
            Debug.LogError("Can't get parameter " + name);
            Debug.LogException(e);
            return defaultValue;
        }
    }

    void TrySetParameter<T>(string name, T value)
    {
        try
        {
            // A failure is logged without the exception, and the matching UpdateParameters call in
            // SendParamsToGP still runs.
            GPv3.SetParameter<T>(name, value);
        }
        catch (Exception)
        {
            Debug.LogError("Can't set parameter " + name);
        }
    }

    void TrySetResult<T>(string name, T value)
    {
        try
        {
            GPv3.SetResult<T>(name, value);
        }
        catch (Exception)
        {
            Debug.LogError("Can't set parameter " + name);
        }
    }


    #region Utils
    /// <summary>
    /// Reads a parameter whose text is a JSON array such as [1.5, 2, 3] and returns it as a new
    /// list; a failed read gives an empty list.
    /// </summary>
    private List<float> GetFloatListParameter(string name)
    {
        // A failed read returns null here, which becomes "[]"; the text is then wrapped as
        // {"array": ...}, so "[1.5, 2]" gives 1.5 and 2.
        string str = TryGetParameter<object>(name)?.ToString() ?? "[]";
        ArrayObject arr = JsonUtility.FromJson<ArrayObject>("{\"array\":" + str + "}");
        return arr.array.ToList();
    }
    #endregion
    #endregion
}
