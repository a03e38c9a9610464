using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    using WeldeRia.Digging;

    /// <summary>
    /// The shift report's graph of earnings. It shows the money counted through the shift, with
    /// a step for every bucket paid. The line is drawn as the buckets were paid, so the ascent
    /// shows how fast the shift started. Everything is painted with a Painter2D on the report's
    /// own panel, from one call of Show per shift.
    /// </summary>
    public class EarningsGraph
    {
        private static readonly Color GridColor = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color QuotaColor = new Color(1f, 0.84f, 0.59f, 0.9f);
        private static readonly Color MetColor = new Color(0.67f, 0.89f, 0.59f);
        private static readonly Color MissedColor = new Color(0.91f, 0.38f, 0.32f);

        /// <summary>Seconds the earnings take to be drawn as they were counted on the shift.</summary>
        private const float RevealTime = 1.6f;
        /// <summary>How many splits the bottom axis is cut into.</summary>
        private const int GridRows = 4;

        private readonly VisualElement m_Element;
        private int m_Quota;

        /// <summary>
        /// Empty arrays rather than null, so Draw can loop over them before the first Show.
        /// </summary>
        private float[] m_Times = System.Array.Empty<float>();
        private int[] m_Totals = System.Array.Empty<int>();
        /// <summary>
        /// Length and top start at 1 and are kept at least 1, so X and Y never divide by zero.
        /// </summary>
        private float m_Length = 1f;
        private float m_Top = 1f;
        /// <summary>
        /// Starting at 1 means Tick does nothing until Show resets the reveal.
        /// </summary>
        private float m_Reveal = 1f;

        /// <summary>The money the graph is scaled to, so that the caption can be drawn where it meets the plot.</summary>
        public float Top => m_Top;

        /// <summary>Draws the graph into <paramref name="element"/>.</summary>
        public EarningsGraph(VisualElement element)
        {
            m_Element = element;
            m_Element.generateVisualContent += Draw;
        }

        /// <summary>Shows the earnings of a shift that went as the counts say, those paid at times[i] coming to totals[i] money.</summary>
        public void Show(float[] times, int[] totals, float length, int quota)
        {
            // Null counts draw as a shift in which nothing was paid.
            m_Times = times ?? System.Array.Empty<float>();
            m_Totals = totals ?? System.Array.Empty<int>();
            m_Length = Mathf.Max(1f, length);
            m_Quota = quota;
            // The totals are running sums, so the last one is the shift's earnings.
            int earned = m_Totals.Length != 0 ? m_Totals[m_Totals.Length - 1] : 0;
            // This leaves 15% headroom above the quota or the earnings, whichever is higher. For
            // example, quota 400 and 520 earned give a top of 598.
            m_Top = Mathf.Max(1f, Mathf.Max(quota, earned) * 1.15f);
            m_Reveal = 0f;
            m_Element.MarkDirtyRepaint();
        }

        /// <summary>Carries on drawing the earnings along the time they were counted on, while the report is shown.</summary>
        public void Tick(float deltaTime)
        {
            if (m_Reveal >= 1f)
            {
                return;
            }
            // With a RevealTime of 1.6, a 0.016 s frame adds 0.01. The reveal stops at 1, after
            // which Tick stops repainting.
            m_Reveal = Mathf.Min(1f, m_Reveal + deltaTime / RevealTime);
            m_Element.MarkDirtyRepaint();
        }

        /// <summary>Where a time of the shift falls across the plot.</summary>
        private float X(Rect rect, float seconds)
        {
            // Times past the length are pinned to the right edge.
            return rect.xMin + rect.width * Mathf.Clamp01(seconds / m_Length);
        }

        private float Y(Rect rect, float money)
        {
            // Amounts above the top are pinned to the top edge, and negative ones to the axis.
            return rect.yMax - rect.height * Mathf.Clamp01(money / m_Top);
        }

        /// <summary>The grid, the quota line then the earnings with the area under them.</summary>
        private void Draw(MeshGenerationContext context)
        {
            Rect rect = m_Element.contentRect;
            if (rect.width < 2f || rect.height < 2f)
            {
                return;
            }

            Painter2D painter = context.painter2D;
            painter.lineJoin = LineJoin.Round;
            painter.lineCap = LineCap.Round;

            // Four rows and a column per 30 seconds tell a glance where an amount or a time falls.
            painter.strokeColor = GridColor;
            painter.lineWidth = 1f;
            painter.BeginPath();
            for (int row = 0; row <= GridRows; row++)
            {
                float y = rect.yMin + rect.height * row / GridRows;
                painter.MoveTo(new Vector2(rect.xMin, y));
                painter.LineTo(new Vector2(rect.xMax, y));
            }
            // The small tolerance keeps the right-edge line when the length is a whole number of
            // 30 s steps.
            for (float second = 0f; second <= m_Length + 0.01f; second += 30f)
            {
                float x = X(rect, second);
                painter.MoveTo(new Vector2(x, rect.yMin));
                painter.LineTo(new Vector2(x, rect.yMax));
            }
            painter.Stroke();

            // The quota is drawn first, so the earnings line on top of it is crossed at the moment the quota was reached.
            float quotaY = Y(rect, m_Quota);
            painter.strokeColor = QuotaColor;
            painter.lineWidth = 2f;
            painter.BeginPath();
            // Each dash is 10 long and starts 18 from the previous one, leaving gaps of 8.
            for (float x = rect.xMin; x < rect.xMax; x += 18f)
            {
                painter.MoveTo(new Vector2(x, quotaY));
                painter.LineTo(new Vector2(Mathf.Min(rect.xMax, x + 10f), quotaY));
            }
            painter.Stroke();

            // The earnings rest on the axis until the first bucket is paid.
            float drawn = m_Length * Mathf.SmoothStep(0f, 1f, m_Reveal);
            int earned = 0;
            Vector2 at = new Vector2(rect.xMin, Y(rect, 0f));

            painter.BeginPath();
            painter.MoveTo(at);
            // The loop stops at the first time past the drawn one, so the times must be in
            // ascending order, or later payments are never drawn.
            for (int i = 0; i < m_Times.Length && i < m_Totals.Length; i++)
            {
                // Buckets paid after the drawn time are the ones the counted line has not reached yet.
                if (m_Times[i] > drawn)
                {
                    break;
                }
                float x = X(rect, m_Times[i]);
                // Flat first, then up, so each payment draws as a step rather than a slope.
                painter.LineTo(new Vector2(x, at.y));
                earned = m_Totals[i];
                at = new Vector2(x, Y(rect, earned));
                painter.LineTo(at);
            }
            // The line runs flat to the drawn time, so it keeps advancing between payments.
            at = new Vector2(X(rect, drawn), at.y);
            painter.LineTo(at);

            // The colour is judged on the earnings reached so far, so a shift that met its quota
            // turns from the missed colour to the met colour as it reveals.
            Color plot = earned >= m_Quota ? MetColor : MissedColor;
            painter.strokeColor = plot;
            painter.lineWidth = 4f;
            painter.Stroke();

            // The earnings and the bottom axis close the area below the line.
            painter.LineTo(new Vector2(at.x, rect.yMax));
            painter.LineTo(new Vector2(rect.xMin, rect.yMax));
            painter.ClosePath();
            painter.fillColor = new Color(plot.r, plot.g, plot.b, 0.16f);
            painter.Fill(FillRule.NonZero);
        }
    }
}
