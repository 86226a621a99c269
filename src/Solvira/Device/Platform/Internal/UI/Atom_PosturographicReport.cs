/*
 * Turns an analysis result into a multi-page PDF report. Start registers ComputedResults as the
 * analysis manager's callback and switches the report cameras off. When a result arrives, the user
 * picks a save path and FillCanvas writes the result into the report UI. The cameras then render
 * for a few frames, each camera's target texture is read back as one page, and the file is
 * written. Exportation stays flagged on the analysis manager from StartExportation to
 * StopExportation, and if a shutdown was in progress when the result arrived, the application
 * quits after saving.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using UnityEngine.UI.Extensions;
using UnityEngine.UI;
using Solvira.Device.Platform;
using sharpPDF;
using System.Linq;
using Solvira.Device.Platform.Internal.Analysis;
using UnityEngine.Video;
using I2.Loc;

using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using PdfSharp;
using SFB;

namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_PosturographicReport : MonoBehaviour
    {
        /// <summary>
        /// Each camera becomes one PDF page, in array order, and must have a target texture, since
        /// its size and pixels are read back.
        /// </summary>
        public Camera[] reportCameras;


        public Text RecordData;

        /// <summary>
        /// The Frequency Spectrum Graph
        /// </summary>
        public UILineRenderer FrequencyGraph;
        /// <summary>
        /// Label i shows i eighths of the maximal magnitude, so the label at index 8 reads the
        /// maximum itself.
        /// </summary>
        public Text[] VerticalAxisLabels;
        public Text DataText;

        public UILineRenderer StatokinesigramGraph;
        public UILineRenderer StatokinesigramElipseGraph;

        public RawImage FrequencyGraphImage;
        public RawImage StatokinesigramGraphImage;
        public RawImage StatokinesigramEllipseGraphImage;

        // Start is called before the first frame update
        void Start()
        {
            // Plain assignment replaces any earlier callback, so only the last report set up this
            // way receives results.
            Analysis_Manager.Instance.computedResultCallback = ComputedResults;

            // Cameras stay off outside an export, so they render only while a report is being
            // captured.
            foreach (Camera c in reportCameras)
                c.enabled = false;
        }


        private void ComputedResults(AnalysisResult result)
        {
            if (result == null)
            {
                SolviraPackageDebug.LogError("Can't display a null result", "", new[] { "Analysis" });
                return;
            }

            SolviraPackageDebug.Log("Start exportation", "", Analysis_Manager.Verbose, new[] { "Analysis" });
            // Exportation is started before the save dialog opens; an empty path (a cancelled
            // dialog) ends it at once.
            Analysis_Manager.Instance.StartExportation();

            var path = StandaloneFileBrowser.SaveFilePanel("Save report as...", "", "Report_" + System.DateTime.Now.ToString("yyyy_MM_dd - HH_mm_ss") + ".pdf", new[] { new ExtensionFilter("PDF", "pdf") });

            if (!string.IsNullOrEmpty(path))
                StartCoroutine(ExportResult(result, path, Analysis_Manager.IsShutdownInProgress()));
            else
                Analysis_Manager.Instance.StopExportation();
        }


        IEnumerator ExportResult(AnalysisResult result, string pdfPath, bool wantsToQuit)
        {

            FillCanvas(result);

            foreach (Camera c in reportCameras)
                c.enabled = true;

            // Three end-of-frame waits let the just-enabled cameras render the freshly filled
            // canvas before the pixels are read.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            // The textures keep the camera order, which later becomes the page order.
            Texture2D[] textures = reportCameras.ToList().Select(x => RenderTextureToTexture2D(x.targetTexture)).ToArray();

            //Create a new PDF document/ Cree un nouveau document PDF
            pdfDocument doc = new pdfDocument("Report", "Solvira");


            pdfPage[] pages = textures.Select(x =>
            {
                // One page is added per texture, in order, each sized 2100 by 2970.
                pdfPage page = doc.addPage(2100, 2970);
                page.addImage(x.EncodeToJPG(), 0, 0, page.height, page.width);
                return page;
            }).ToArray();

            doc.createPDF(pdfPath);

            // RenderTextureToTexture2D creates these textures, so they are destroyed here once the
            // PDF is written.
            foreach (Texture2D t in textures)
                Destroy(t);

            foreach (Camera c in reportCameras)
                c.enabled = false;

            if (wantsToQuit)
            {
                // The wait uses real time, so it is unaffected by Time.timeScale.
                yield return new WaitForSecondsRealtime(3.0f);
                SolviraPackageDebug.Log("Exportation done", "[Report] Exported as " + pdfPath + "\nReady to quit", Analysis_Manager.Verbose, new[] { "Analysis" });
                Analysis_Manager.Instance.StopExportation();
                Application.Quit();
            }
            else
            {
                SolviraPackageDebug.Log("Exportation done", "[Report] Exported as " + pdfPath, Analysis_Manager.Verbose, new[] { "Analysis" });
                Analysis_Manager.Instance.StopExportation();
            }
        }


        private void FillCanvas(AnalysisResult result)
        {
            RecordData.text = Application.productName + " - " + System.DateTime.Now.ToString("dd/MM/yyyy");

            float maxMagnitude = result.maximalMagnitude;

            FrequencyGraphImage.texture = result.frequencyGraphTexture.GeneratedTexture();

            for (int i = 0; i < VerticalAxisLabels.Length; i++)
            {
                var item = VerticalAxisLabels[i];
                // Example: with a maximum of 4, label 3 shows 1.5 as "1.50"; with a maximum of 40
                // it shows 15 as "15".
                var value = (i * maxMagnitude / 8f);
                item.text = value.ToString(maxMagnitude >= 8f ? "F0" : "F2");
            }


            // The duration is treated as seconds and multiplied into 100-nanosecond ticks: 65.4 s
            // gives 654,000,000 ticks and is shown as 00:01:05.
            System.TimeSpan duration = new System.TimeSpan((long)System.Math.Round(result.duration * 10000000.0));


            // Values are placed by position: each newline moves to the next row and the triple
            // breaks skip rows, so inserting or reordering a value shifts every value after it.
            DataText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", duration.Hours, duration.Minutes, duration.Seconds)
           + "\n\n\n" + result.confidenceEllipseRealArea.ToString("F2")
           + "\n" + result.amplitude.x.ToString("F2")
           + "\n" + result.amplitude.y.ToString("F2")
           + "\n\n\n" + result.averageRealCog.x.ToString("F2")
           + "\n" + result.averageRealCog.y.ToString("F2")
           + "\n" + result.linearSpeed.ToString("F2")
           // If the value is negative, the component wasn't evaluated
           + "\n" + (result.angularSpeed <= 0 ? "Invalid data" : result.angularSpeed.ToString("F2"))
           + "\n" + result.mainFrequency.ToString("F2") + "\n";

            //statokinesigram
            StatokinesigramGraphImage.texture = result.statokinesigramGraphTexture.GeneratedTexture();

            StatokinesigramEllipseGraphImage.texture = result.confidenceEllipseGraphTexture.GeneratedTexture();
        }

        /// <summary>
        /// Returns a new RGB24 texture without mipmaps, the size of the render texture; the caller
        /// owns it and must destroy it.
        /// </summary>
        Texture2D RenderTextureToTexture2D(RenderTexture rTex)
        {
            // ReadPixels reads from the active target, which is why it is set first; the one
            // active before is restored afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rTex;
            Texture2D tex = new Texture2D(rTex.width, rTex.height, TextureFormat.RGB24, false);

            tex.ReadPixels(new Rect(0, 0, rTex.width, rTex.height), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            return tex;
        }
    }
}
