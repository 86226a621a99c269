/*
 * Builds the end-of-session results table from
 * subjectiveVerticalRotation.resultsContainer.results. Start shows either the normal or the
 * inclinaison table according to Variables.Instance.modeInclinaison, fills that one, and then logs
 * the titled angle results. Each table is sized from the screen width split into 24 angle slots.
 * One text per value is instantiated from template_text, and prefab header, bar and label children
 * beyond the needed count are destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

public class FinalResultPanel : MonoBehaviour
{
    public RectTransform Table_Normal;
    public RectTransform Table_Inclinaison;
    
    public SubjectiveVerticalRotation subjectiveVerticalRotation;

    public GameObject normalModeTable;
    public GameObject inclinaisonModeTable;

    public Transform containerNormalModeAngle;
    public Transform containerNormalModeHeadAngle;
    public Transform containerNormalHeader;
    public Transform containerNormalBar;
    public GameObject template_text;

    public Text text_average;
    public Text text_averageWithoutExtremum;
    public Text text_averageHeadAngle;

    public Text text_maxMeasure;
    public Text text_minMeasure;

    public Transform[] containerInclinaisonModeAngle;
    public Transform containerInclinaisonHeader;
    public Transform containerInclinaisonBar;
    public Transform containerInclinaisonHorizontalBar;
    public Text[] containerTextHeadAngles;


    // Start is called before the first frame update
    void Start()
    {
        normalModeTable.SetActive(!Variables.Instance.modeInclinaison);
        inclinaisonModeTable.SetActive(Variables.Instance.modeInclinaison);

        if (Variables.Instance.modeInclinaison)
        {
            FillInclinaisonTable();
        }
        else
        {
            FillNormalTable();
        }
        FillResumeTable();
    }


    void FillInclinaisonTable()
    {
        Debug.Log("Fill Inclinaison Table");

        // Spreads the screen width, less two 16 margins and a 240 label column, over 24 slots: at
        // 1920 wide each slot is (1920 - 272) / 24 ≈ 68.7.
        float AngleBarDistance = (Screen.width - 16 - 16 - 240) / 24f;
        float sizeBarsY = Table_Inclinaison.sizeDelta.y / 8;
        // Width grows by one slot per angle from a -1920 base; height is one row per head angle
        // plus a header row, each row an eighth of the prior height. With 12 angles at 1920 wide,
        // x = -1920 + 824 + 240 = -856.
        Table_Inclinaison.sizeDelta = new Vector2(-1920+AngleBarDistance * Variables.Instance.angles.Count + 240, sizeBarsY * (1 + Variables.Instance.headAngles.Count));
        
        // Headers
        for (int i = containerTextHeadAngles.Length - 1; i >=0; i--)
        {
            // Head Angle values
            if (i < Variables.Instance.headAngles.Count)
            {
                containerTextHeadAngles[i].text = Variables.Instance.headAngles[i].ToString() + "°";
            }
            // Empty texts
            else
            {
                // Going backwards, head angle labels beyond headAngles.Count are destroyed,
                // leaving one label per head angle.
                Destroy(containerTextHeadAngles[i].gameObject);
            }
        }
        // Angle bars and texts
        // Angle bars add
        for (int i = 0; i < subjectiveVerticalRotation.resultsContainer.results.Count; i++)
        {
            // Results fill rows of angles.Count, one row container per head angle; with 12 angles,
            // result i = 12 goes to row 1.
            int index = Mathf.FloorToInt(i / (float)Variables.Instance.angles.Count);
            GameObject text = Instantiate(template_text,containerInclinaisonModeAngle[index]);
            text.transform.GetChild(0).GetComponent<Text>().text = subjectiveVerticalRotation.resultsContainer.results[i].rodAngle.ToString("F1");
        }
        for (int i = containerInclinaisonHeader.childCount - 1; i > Variables.Instance.angles.Count - 1 && i>=0; i--)
        {
            // Keeps only the first angles.Count header children.
            Destroy(containerInclinaisonHeader.GetChild(i).gameObject);
        }

        // Angles bars remove
        for (int i = containerInclinaisonBar.childCount - 1; i > Variables.Instance.angles.Count - 1 && i >= 0; i--)
        {
            // Destroy takes effect at frame end, so childCount stays fixed in this loop and
            // childCount - 1 - i walks indices 0, 1, …, removing bars from the front until
            // angles.Count remain.
            Destroy(containerInclinaisonBar.GetChild(containerInclinaisonBar.childCount - 1 - i).gameObject);
        }
        // Horizontal bars remove
        for (int i = containerInclinaisonHorizontalBar.childCount - 1; i > Variables.Instance.headAngles.Count && i >= 0; i--)
        {
            // Same front-first removal, but the bound is headAngles.Count without the minus one,
            // so one bar more than the head angle count remains.
            Destroy(containerInclinaisonHorizontalBar.GetChild(containerInclinaisonHorizontalBar.childCount - 1 - i).gameObject);
        }
    }

    void FillNormalTable()
    {
        float AngleBarDistance = (Screen.width - 16 - 16 - 240) / 24f;
        Table_Normal.sizeDelta = new Vector2(-1920+AngleBarDistance * Variables.Instance.angles.Count + 240, 0);

        for (int i = 0; i < subjectiveVerticalRotation.resultsContainer.results.Count; i++)
        {
            // Each result adds a rod angle text and a head angle text, both with one decimal.
            GameObject text = Instantiate(template_text, containerNormalModeAngle);
            text.transform.GetChild(0).GetComponent<Text>().text = subjectiveVerticalRotation.resultsContainer.results[i].rodAngle.ToString("F1");
            text = Instantiate(template_text, containerNormalModeHeadAngle);
            text.transform.GetChild(0).GetComponent<Text>().text = subjectiveVerticalRotation.resultsContainer.results[i].headAngle.ToString("F1");
        }

        // Headers remove
        for (int i = containerNormalHeader.childCount - 1; i > subjectiveVerticalRotation.resultsContainer.results.Count - 1 && i >= 0; i--)
        {
            // Headers and bars are trimmed to the number of results; bars go from the front as in
            // the inclinaison table.
            Destroy(containerNormalHeader.GetChild(i).gameObject);
        }
        // Angle bars remove
        for (int i = containerNormalBar.childCount - 1; i > subjectiveVerticalRotation.resultsContainer.results.Count - 1 && i >= 0; i--)
        {
            Destroy(containerNormalBar.GetChild(containerNormalBar.childCount - 1 - i).gameObject);
        }
    }



    void FillResumeTable()
    {
        Debug.Log("Session results");
        Debug.Log("---------------------------------------------------");
        // A null titledAngleResult gives zero rows; each row is logged as its values joined by " ;
        // ".
        for (int i = 0; i < (Variables.Instance.titledAngleResult?.Length ?? 0); i++)
        {
            string str = "";

            for (int j = 0; j < Variables.Instance.titledAngleResult[i].Length; j++)
            {
                str += Variables.Instance.titledAngleResult[i][j].ToString() + " ; ";
            }
            Debug.Log(str);
            
        }
        Debug.Log("---------------------------------------------------");
    }
}
