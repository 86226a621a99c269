/*
 * Accumulates balance statistics from a stream of recorded samples, then derives frequency,
 * ellipse and graph results from the whole recording. UpdateSimpleResults is called once per
 * sample and keeps running averages, bounds, path length, duration and the statokinesigram points.
 * ComputeAdvancedResults is called afterwards with the full sample list and depends on that state:
 * its sampling rate comes from the accumulated count and duration, and its first graph is drawn
 * from the stored points. Graphs are rasterised into ThreadTexture colour arrays, which
 * GeneratedTexture turns into a Unity Texture2D when needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AForge.Math;
using Solvira.Math;
using System.Diagnostics;

namespace Solvira.Device.Platform.Internal.Analysis
{
    public class AnalysisResult
    {
        //################################################    SIMPLE VALUES    ################################################

        public Vector2 averageCoG = Vector2.zero;
        /// <summary>
        /// Running mean of the real-unit centre of gravity; ToString reports it in millimetres.
        /// </summary>
        public Vector2 averageRealCog = Vector2.zero;
        /// <summary>
        /// Per-axis extremes of the real CoG, widened sample by sample in UpdateSimpleResults.
        /// </summary>
        public Vector2 minBoundRealCoG = Vector2.zero;
        public Vector2 maxBoundRealCoG = Vector2.zero;
        /// <summary>
        /// Per-axis span between the bounds, e.g. x from -12 to 8 gives 20.
        /// </summary>
        public Vector2 amplitude = Vector2.zero;

        /// <summary>
        /// Total path travelled by the real CoG, summed from the distances between consecutive
        /// samples.
        /// </summary>
        public float length = 0f;
        /// <summary>
        /// Sum of the time gaps between consecutive samples, in seconds; together with the sample
        /// count it gives the sampling rate used for the FFT.
        /// </summary>
        public float duration = 0f;
        public float linearSpeed = 0f;
        public float angularSpeed = 0f;

        /// <summary>
        /// The last sample's real CoG, and in previousDateTime its date, are kept so each update
        /// can measure one step; both are read only once _dataCount is above zero.
        /// </summary>
        private Vector2 previousRealCoG = Vector2.zero;

        /// <summary>
        /// Highest camera height seen below 2.3, used as the body height in the angular speed
        /// estimate.
        /// </summary>
        public float detectedPatientHeight = 0f;
        private DateTime previousDateTime;


        //################################################    ADVANCED ANALYSIS    ################################################
        public const float minimalFrequency = 1f;
        /// <summary>
        /// Frequency band, in Hz, that is searched for the main frequency and drawn in the
        /// frequency graph.
        /// </summary>
        public const float maximalFrequency = 8f;
        /// <summary>
        /// Largest spectrum magnitude found around the band, rounded up by ComputeAdvancedResults
        /// and used to scale the frequency graph to [0,1].
        /// </summary>
        public float maximalMagnitude = 0f;
        public float mainFrequency = 0f;
        public Ellipse confidenceEllipse = null;
        public Ellipse confidenceEllipseReal = null;
        /// <summary>
        /// Area of the real-unit ellipse; ToString reports it in mm².
        /// </summary>
        public float confidenceEllipseRealArea = 0f;


        //################################################    GRAPHIC RESULTS   ################################################

        public List<Vector2> statokinesigramGraphPoints = new List<Vector2>();
        /// <summary>
        /// Graph points are normalised to [0,1] on both axes, so DrawLineOnTexture can scale them
        /// to any texture size.
        /// </summary>
        public List<Vector2> frequencyGraphPoints = new List<Vector2>();
        public List<Vector2> confidenceEllipseGraphPoints = new List<Vector2>();

        /// <summary>
        /// Filled by ComputeAdvancedResults; null until it has run with at least 64 samples.
        /// </summary>
        public ThreadTexture statokinesigramGraphTexture = null;
        public ThreadTexture frequencyGraphTexture = null;
        public ThreadTexture confidenceEllipseGraphTexture = null;


        //################################################    PUBLIC FUNCTIONS    ################################################

        private int _dataCount = 0;

        /// <summary>
        /// Folds one sample into the running results. _dataCount is the number of samples already
        /// folded in, and it is incremented only at the end, so every average and first-sample
        /// check in between sees the previous count.
        /// </summary>
        public void UpdateSimpleResults(RecordedData recordedData)
        {
            // 1 - COG average
            averageCoG = AdaptativeAverage(averageCoG, recordedData.staticVRCoG, _dataCount);

            // 2 - REAL COG average;
            averageRealCog = AdaptativeAverage(averageRealCog, recordedData.staticVRRealCoG, _dataCount);

            // 3 - COG Max & Min
            if (recordedData.staticVRRealCoG.x < minBoundRealCoG.x) minBoundRealCoG.x = recordedData.staticVRRealCoG.x;
            if (recordedData.staticVRRealCoG.x > maxBoundRealCoG.x) maxBoundRealCoG.x = recordedData.staticVRRealCoG.x;
            if (recordedData.staticVRRealCoG.y < minBoundRealCoG.y) minBoundRealCoG.y = recordedData.staticVRRealCoG.y;
            if (recordedData.staticVRRealCoG.y > maxBoundRealCoG.y) maxBoundRealCoG.y = recordedData.staticVRRealCoG.y;
            amplitude.x = Mathf.Abs(maxBoundRealCoG.x - minBoundRealCoG.x);
            amplitude.y = Mathf.Abs(maxBoundRealCoG.y - minBoundRealCoG.y);

            // 6 - Length
            float stepLength = _dataCount > 0 ?  Vector2.Distance(previousRealCoG, recordedData.staticVRRealCoG) : 0;
            // The first sample has no predecessor, so its step length and duration are zero;
            // storing it here makes it the reference for the next call.
            previousRealCoG = recordedData.staticVRRealCoG;

            // 7 - duration
            float stepDuration = Mathf.Abs(_dataCount > 0 ? (float)(previousDateTime - recordedData.date).TotalSeconds : 0);
            // previousDateTime minus the new date is negative for samples in time order, so Abs
            // turns it into the gap; e.g. samples 20 ms apart add 0.02 s.
            previousDateTime = recordedData.date;

            length += stepLength;
            duration += stepDuration;

            // 8 - Linear speed
            float newLinearSpeed = stepDuration == 0 ? 0 : stepLength / stepDuration;
            // Speed for this step in real units per second, e.g. 1 mm over 0.02 s gives 50; the
            // first sample contributes its zero to the average.
            linearSpeed = AdaptativeAverage(linearSpeed, newLinearSpeed, _dataCount);

            // 9 - Angular speed
            if (recordedData.cameraLocalPosition.y < 2.3f) detectedPatientHeight = Mathf.Max(detectedPatientHeight, recordedData.cameraLocalPosition.y);

            // The step is read as an arc at the clamped height scaled by 1000 and 0.5527, then
            // converted to degrees per second: at height 1.8, 1 mm over 0.02 s gives asin(1 /
            // 994.86) ≈ 0.0576° and about 2.88°/s. The clamp keeps the divisor finite even while
            // no height has been detected.
            float newAngularSpeed = Mathf.Asin(stepLength / (Mathf.Clamp(detectedPatientHeight, 1.67f, 2.5f) * 1000f * 0.5527f)) * Mathf.Rad2Deg / stepDuration ;

            // A ratio above 1 gives NaN from Asin and a zero step duration gives infinity or NaN;
            // such a sample is left out.
            if (float.IsFinite(newAngularSpeed))
            {
                angularSpeed = AdaptativeAverage(angularSpeed, newAngularSpeed, _dataCount);
            }

            // 10- statokinesigram graph
            statokinesigramGraphPoints.Add((recordedData.staticVRCoG + Vector2.one) * 0.5f); // Normalize [-1,1] to [0,1] for better ThreadTexture usage

            _dataCount++;
        }

        /// <summary>
        /// One FFT bin: its frequency in Hz and its magnitude.
        /// </summary>
        [Serializable]
        private class FourrierResult
        {
            public float frequency;
            public float magnitude;

            public FourrierResult(float frequency, float magnitude)
            {
                this.frequency = frequency;
                this.magnitude = magnitude;
            }
        }

        /// <summary>
        /// Expects UpdateSimpleResults to have run for the same samples. It returns with nothing
        /// computed below 64 samples and keeps only the first 16384 above that limit.
        /// </summary>
        public void ComputeAdvancedResults(List<RecordedData> recordedData)
        {
            if (recordedData.Count < 64) { SolviraPackageDebug.LogError("Not enought data for computation", recordedData.Count + " data recorded but the minimum is 64.", "Analysis"); return; }
            if (recordedData.Count > 16384) { SolviraPackageDebug.LogError("To many data for computation", recordedData.Count + " data recorded but the maximum is 16384.\nData array will be cropped.", "Analysis"); recordedData = recordedData.GetRange(0, 16384); }

            SolviraPackageDebug.Log("Start computation", "", Analysis_Manager.Verbose, "Analysis");

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // Frequency analysis
            // Evaluate frequencies
            // The samples that duration covers, including those a crop leaves out.
            float measurementFrequency = _dataCount / duration;
            // The FFT length must be a power of two; because at most 16384 = 2^14 samples remain,
            // Max(14, ...) always yields 16384, and slots past the samples are zero-padded.
            Complex[] recordSignal = new Complex[(int)Mathf.Pow(2, Mathf.Max(14f, Mathf.Ceil(Mathf.Log(recordedData.Count, 2))))]; // Enough to count all frequencies we want
            for (int i = 0; i < recordSignal.Length; i++)
            {
                // The signal is the distance of the real CoG from the origin, with no imaginary
                // part.
                recordSignal[i] = new Complex(i < recordedData.Count ? recordedData[i].staticVRRealCoG.magnitude : 0, 0);
            }
            FourierTransform.FFT(recordSignal, FourierTransform.Direction.Forward);

            SolviraPackageDebug.Log("FFT computation done", "Performed in " + stopwatch.Elapsed.TotalSeconds.ToString("F3") + "s", Analysis_Manager.Verbose, "Analysis");
            stopwatch.Restart();

            // Evaluate magnitudes
            List<FourrierResult> fourrierResults = new List<FourrierResult>();
            // Bin i sits at i × rate / N; e.g. 1000 samples over 20 s give 50 Hz, so bins are 50 /
            // 16384 ≈ 0.0031 Hz apart.
            float frequencyStep = measurementFrequency / recordSignal.Length;
            for (int i = 0; i < recordSignal.Length; i++) fourrierResults.Add(new FourrierResult(i * frequencyStep, (float)recordSignal[i].Magnitude));

            // Extract main frequency & max magnitude
            int startFrequencyIndex = fourrierResults.FindLastIndex(x => x.frequency < minimalFrequency);
            int endFrequencyIndex = fourrierResults.FindIndex(x => (x.frequency > maximalFrequency));

            float mainFrequencyMagnitude = 0f;

            for (int i = startFrequencyIndex; i <= endFrequencyIndex; i++)
            {
                if (maximalMagnitude <= fourrierResults[i].magnitude) { maximalMagnitude = fourrierResults[i].magnitude; }

                // With <=, a later bin of equal magnitude replaces the earlier one.
                if (fourrierResults[i].frequency >= minimalFrequency && fourrierResults[i].frequency <= maximalFrequency && mainFrequencyMagnitude <= fourrierResults[i].magnitude)
                {
                    mainFrequencyMagnitude = fourrierResults[i].magnitude;
                    mainFrequency = fourrierResults[i].frequency;
                }
            }

            // Rounds the graph scale up: above 5 to the next multiple of 7 (12.3 becomes 14),
            // otherwise to the next integer (3.2 becomes 4).
            maximalMagnitude = maximalMagnitude > 5 ? Mathf.Ceil(maximalMagnitude / 7) * 7 : Mathf.Ceil(maximalMagnitude);

            // Get frequency contribution from 1 to 8 Hz (for more precise graph)
            const int contributionResolution = 1024;
            // Resamples the spectrum at 1024 evenly spaced frequencies from 1 to 8 Hz by linear
            // interpolation between neighbouring bins; e.g. i = 1023 gives t = 1 and 8 Hz.
            for (int i = 0; i < contributionResolution; i++)
            {
                float t = i / (float)(contributionResolution - 1);
                float frequency = Mathf.Lerp(minimalFrequency, maximalFrequency, t);
                int left = fourrierResults.FindLastIndex(x => x.frequency < frequency);
                int right = left + 1;
                // Clamping keeps both indices inside the list, e.g. when left is the last bin and
                // right would run past it.
                left = Mathf.Clamp(left, 0, fourrierResults.Count - 1);
                right = Mathf.Clamp(right, 0, fourrierResults.Count - 1);
                float lerp = Mathf.InverseLerp(fourrierResults[left].frequency, fourrierResults[right].frequency, frequency);
                float magnitude = Mathf.Lerp(fourrierResults[left].magnitude, fourrierResults[right].magnitude, lerp);
                // x is the position within the band and y is the magnitude relative to the rounded
                // maximum.
                frequencyGraphPoints.Add(new Vector2(t, magnitude / maximalMagnitude));
            }

            SolviraPackageDebug.Log("FFT analysis done", "Performed in " + stopwatch.Elapsed.TotalSeconds.ToString("F3") + "s", Analysis_Manager.Verbose, "Analysis");
            stopwatch.Restart();


            // ConfidenceEllipse
            
            confidenceEllipseReal = Ellipse.GetConfidenceEllipse(recordedData.Select(data=>data.staticVRRealCoG).ToList());
            confidenceEllipseRealArea = confidenceEllipseReal.GetEllipseArea();



            // The normalised-CoG ellipse is the one that gets drawn; the real-unit one only
            // supplies the area.
            confidenceEllipse = Ellipse.GetConfidenceEllipse(recordedData.Select(data => data.staticVRCoG).ToList());

            confidenceEllipseGraphPoints = new List<Vector2>();
            // Uses 361 angles, 0 to 360 degrees inclusive, so the last point repeats the first and
            // the outline closes; (p + 1) / 2 maps [-1,1] to [0,1].
            for (int i = 0; i <= 360; i++)
            {
                confidenceEllipseGraphPoints.Add((confidenceEllipse.GetCoordinatesFromAngle(i * Mathf.Deg2Rad) + Vector2.one) / 2);
            }

            SolviraPackageDebug.Log("Confidence ellipse calculated", "Performed in " + stopwatch.Elapsed.TotalSeconds.ToString("F3") + "s", Analysis_Manager.Verbose, "Analysis");
            stopwatch.Restart();

            // GRAPH GENERATION

            statokinesigramGraphTexture = new ThreadTexture(1024, 1024, Color.white);
            // Consecutive points are joined by segments on 1024×1024 textures, with line widths
            // given in pixels.
            for (int i = 1; i < statokinesigramGraphPoints.Count; i++) { DrawLineOnTexture(statokinesigramGraphTexture, statokinesigramGraphPoints[i - 1], statokinesigramGraphPoints[i], SolviraColor.Blue, 3); }

            frequencyGraphTexture = new ThreadTexture(1024, 1024, Color.white);
            for (int i = 1; i < frequencyGraphPoints.Count; i++) { DrawLineOnTexture(frequencyGraphTexture, frequencyGraphPoints[i - 1], frequencyGraphPoints[i], SolviraColor.Blue, 2); }

            confidenceEllipseGraphTexture = new ThreadTexture(1024, 1024, Color.clear);
            for (int i = 1; i < confidenceEllipseGraphPoints.Count; i++) { DrawLineOnTexture(statokinesigramGraphTexture, confidenceEllipseGraphPoints[i - 1], confidenceEllipseGraphPoints[i], SolviraColor.Orange, 3); }
            SolviraPackageDebug.Log("Graphs created", "Performed in " + stopwatch.Elapsed.TotalSeconds.ToString("F3") + "s", Analysis_Manager.Verbose, "Analysis");
            stopwatch.Restart();
        }

        /// <summary>
        /// Scales normalised [0,1] points to pixel coordinates by rounding; a coordinate of exactly
        /// 1 maps to width, which SetPixel drops as out of range. Dots are stamped without
        /// smoothing, so each keeps the colour's full alpha.
        /// </summary>
        void DrawLineOnTexture(ThreadTexture texture, Vector2 normalizedPoint1, Vector2 normalizedPoint2, Color color, int thickness)
        {
            Vector2Int point1 = new Vector2Int(Mathf.RoundToInt(normalizedPoint1.x * texture.width), Mathf.RoundToInt(normalizedPoint1.y * texture.height));
            Vector2Int point2 = new Vector2Int(Mathf.RoundToInt(normalizedPoint2.x * texture.width), Mathf.RoundToInt(normalizedPoint2.y * texture.height));
            texture.DrawLine(point1, point2, color, thickness, false);
        }

        /// <summary>
        /// Incremental mean, (current × count + new) / (count + 1); e.g. a mean of 2 over 3 samples
        /// plus a new 6 gives 3, and with count 0 the result is just the new value. dynamic
        /// resolves the operators at runtime, so one method serves both float and Vector2.
        /// </summary>
        private T AdaptativeAverage<T>(T currentValue, T newValue, int currentCount) { return ((dynamic)currentValue * (dynamic)currentCount + (dynamic)newValue) / ((dynamic)currentCount + 1); }


        //################################################    DEBUG    ################################################

        public override string ToString()
        {
            // Builds a multi-line summary with values to two decimals, each followed by its unit.
            List<string> debugString = new List<string>();

            debugString.Add("Simple results:");
            debugString.Add(" - averageCoG: " + averageCoG.ToString("F2"));
            debugString.Add(" - averageRealCog: [" + averageRealCog.x.ToString("F2") + "mm, " + averageRealCog.y.ToString("F2") + "mm]");
            debugString.Add(" - minBoundRealCoG: [" + minBoundRealCoG.x.ToString("F2") + "mm, " + minBoundRealCoG.y.ToString("F2") + "mm]");
            debugString.Add(" - maxBoundRealCoG: [" + maxBoundRealCoG.x.ToString("F2") + "mm, " + maxBoundRealCoG.y.ToString("F2") + "mm]");
            debugString.Add(" - amplitude: [" + amplitude.x.ToString("F2") + "mm, " + amplitude.y.ToString("F2") + "mm]");
            debugString.Add(" - length: " + length.ToString("F2") + "mm");
            debugString.Add(" - duration: " + duration.ToString("F2") + "s");
            debugString.Add(" - linearSpeed: " + linearSpeed.ToString("F2") + "mm/s");

            debugString.Add(" - angularSpeed: " + angularSpeed.ToString("F2") + "°/s");
            debugString.Add(" - detectedPatientHeight: " + detectedPatientHeight.ToString("F2") + "m");

            debugString.Add("Advanced results:");
            debugString.Add(" - maximalMagnitude: " + maximalMagnitude.ToString("F2") + "mm");
            debugString.Add(" - mainFrequency: " + mainFrequency.ToString("F2") + "Hz");
            debugString.Add(" - confidenceEllipseArea: " + confidenceEllipseRealArea.ToString("F2") + "mm²");

            return String.Join("\n", debugString);
        }









        /// <summary>
        /// Plain colour buffer stored row by row at index x + y × width, so drawing needs no Unity
        /// texture object; GeneratedTexture copies it into a Texture2D.
        /// </summary>
        [Serializable]
        public class ThreadTexture
        {
            public Color[] array;
            public int width;
            public int height;

            public ThreadTexture(int width, int height) { array = new Color[width * height]; this.width = width; this.height = height; }
            public ThreadTexture(int width, int height, Color baseColor) { array = new Color[width * height]; this.width = width; this.height = height; for (int i = 0; i < array.Length; i++) array[i] = baseColor; }

            public void DrawLine(Vector2 point1, Vector2 point2, Color color, float thickness = 1f, bool smooth = true)
            {
                // Steps once per unit of Manhattan distance so consecutive dots leave no gap. The
                // end point itself is not stamped (i < distance), and two equal points draw
                // nothing.
                int distance = Mathf.CeilToInt(Mathf.Abs(point2.x - point1.x) + Mathf.Abs(point2.y - point1.y));

                for (int i = 0; i < distance; i++)
                {
                    Vector2 point = Vector2.Lerp(point1, point2, (float)i / distance);
                    SetDot(Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y), color, thickness, smooth);
                }
            }

            /// <summary>
            /// Rebuilds the colour with alpha 1, dropping both the stored and the incoming alpha
            /// before blending.
            /// </summary>
            private Color Abs(Color c)
            {
                return new Color(c.r, c.g, c.b);
            }

            public void SetDot(int x, int y, Color color, float thickness = 1f, bool smooth = true)
            {
                // The dot covers the square from floor(x − t/2) to ceil(x + t/2) on each axis;
                // e.g. thickness 3 at x = 10 spans pixels 8 to 12.
                Vector2Int down = new Vector2Int(Mathf.FloorToInt(x - thickness / 2f), Mathf.FloorToInt(y - thickness / 2f));
                Vector2Int up = new Vector2Int(Mathf.CeilToInt(x + thickness / 2f), Mathf.CeilToInt(y + thickness / 2f));

                float distance = 0;

                for (int xx = down.x; xx <= up.x; xx++)
                {
                    for (int yy = down.y; yy <= up.y; yy++)
                    {
                        distance = Vector2.Distance(new Vector2(xx, yy), new Vector2(x, y));
                        SetPixel(xx, yy, new Color(color.r, color.g, color.b, smooth ? Mathf.Clamp01(color.a * distance / (thickness * 0.5f)) : color.a));
                    }
                }
            }

            public void SetPixel(int x, int y, Color color)
            {
                // Out-of-range pixels are ignored, so dots near the border are clipped instead of
                // wrapping onto the next row.
                if (x < 0 || x >= width || y < 0 || y >= height) { return; }

                // The new colour is blended over the old one by its alpha; both are made opaque
                // first, so written pixels end with alpha 1.
                array[x + y * width] = Color.Lerp(Abs(array[x + y * width]), Abs(color), color.a);
            }

            /// <summary>
            /// Apply uploads the pixels, and the caller owns the returned texture.
            /// </summary>
            public Texture2D GeneratedTexture()
            {
                Texture2D texture = new Texture2D(width, height);
                texture.SetPixels(array);
                texture.Apply();
                return texture;
            }

            internal void ExportAsPNG(string path)
            {
                Texture2D texture = GeneratedTexture();
                // The texture exists only for encoding and is destroyed once the file is written.
                if (texture)
                {
                    System.IO.File.WriteAllBytes(path, texture.EncodeToPNG());
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }
    }
}
