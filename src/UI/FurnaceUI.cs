using WeldeRia.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    using WeldeRia.Digging;

    /// <summary>
    /// Turns the numbers a shift is played by into the screen. At the top it shows the countdown
    /// to the end of the shift and the balance: money, the shift's earnings against the quota,
    /// and a line with the money a just-paid bucket added. The money is counted up or down to its
    /// new amount, and the panels pop on a gain. While the Mega Furnace is starving, the timer
    /// beats and ticks with every second left. The script also shows the lines told to the player,
    /// the report at the end of a shift and the verdict once the game is over.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class FurnaceUI : MonoBehaviour
    {
        /// <summary>Seconds the line about the last bucket stays on screen.</summary>
        [Tooltip("Seconds the line about the last bucket stays on screen.")]
        [SerializeField] private float paidShowTime = 2.5f;
        /// <summary>Seconds a panel stays popped after a gain, and the timer after a beat.</summary>
        [Tooltip("Seconds a panel stays popped after a gain, and the timer after a beat.")]
        [SerializeField] private float popTime = 0.14f;
        /// <summary>Shortest time a gain takes to count up, seconds; big gains take a little longer.</summary>
        [Tooltip("Shortest time a gain takes to count up, seconds; big gains take a little longer.")]
        [SerializeField] private float countTime = 0.6f;
        /// <summary>Seconds a line the game tells the player stays under the clock.</summary>
        [Tooltip("Seconds a line the game tells the player stays under the clock.")]
        [SerializeField] private float noticeShowTime = 4f;

        /// <summary>Every second of a shift about to end short of its quota.</summary>
        [Tooltip("Every second of a shift about to end short of its quota.")]
        [SerializeField] private SoundSet tickSound = new SoundSet();
        /// <summary>Ticks get louder towards the end: volume at the first one and at zero.</summary>
        [Tooltip("Ticks get louder towards the end: volume at the first one and at zero.")]
        [SerializeField] private Vector2 tickVolume = new Vector2(0.45f, 1f);
        /// <summary>Ticks reach full volume over this many seconds.</summary>
        [Tooltip("Ticks reach full volume over this many seconds.")]
        [SerializeField] private float tickRise = 30f;
        [Header("Sounds")]
        /// <summary>2D source of the HUD.</summary>
        [Tooltip("2D source of the HUD.")]
        [SerializeField] private AudioSource hudAudio;

        private const string LowClass = "furnace-timer--low";
        private const string BeatClass = "furnace-timer--beat";
        private const string PopClass = "furnace-panel--pop";
        private const string PaidHiddenClass = "furnace-paid--hidden";
        private const string PaidFreshClass = "furnace-paid--fresh";
        private const string GameOverHiddenClass = "furnace-gameover--hidden";
        private const string QuotaMetClass = "furnace-quota--met";
        private const string QuotaFocusClass = "furnace-quota--focus";
        private const string NoticeHiddenClass = "furnace-notice--hidden";
        private const string NoticeToldClass = "furnace-notice--told";
        private const string GameOverEscapedClass = "furnace-gameover--escaped";
        private const string ReportHiddenClass = "shift-report--hidden";
        private const string ReportMissedClass = "shift-report--missed";
        private const string ReportLineHiddenClass = "shift-report__line--hidden";

        private const string SwallowedText =
            "Вы не смогли обеспечить работоспособность Мегапечи, поэтому Кузбас корп отстраняет вас от работы НАВСЕГДА!";
        private const string EscapedText =
            "Вы сбежали через вентиляцию. Кузбас корп вас больше не найдёт. Наверное.";
        private const string BuriedText =
            "Шахта обрушилась. Вы не успели сбежать, и Кузбас корп списывает вас вместе с оборудованием!";

        /// <summary>
        /// -1 forces the first comparison to differ, so the first active Update writes every label.
        /// </summary>
        private int m_ShownSeconds = -1;
        private int m_ShownMoney = -1;
        private int m_ShownEarned = -1;
        private int m_ShownQuota = -1;
        private int m_ShownNext = -1;
        /// <summary>
        /// A negative value means no amount is displayed, so the next update jumps to the real
        /// money instead of counting from zero.
        /// </summary>
        private float m_DisplayMoney = -1f;

        private VisualElement m_Timer;
        private VisualElement m_MoneyPanel;
        private VisualElement m_QuotaPanel;
        private Label m_TimerValue;
        private Label m_MoneyValue;
        private Label m_QuotaValue;
        private Label m_PaidMoney;
        private Label m_Notice;
        private VisualElement m_GameOver;
        private Label m_GameOverText;
        private VisualElement m_Report;
        private Label m_ReportTitle;
        private Label m_ReportVerdict;
        private Label m_ReportEarned;
        private Label m_ReportLate;
        private Label m_ReportBalance;
        private Label m_ReportNext;
        private Label m_GraphTop;
        private Label m_GraphQuota;
        private Label m_GraphEnd;
        private EarningsGraph m_Graph;
        private int m_ReportShift;
        private MegaFurnace m_Furnace;
        private ShiftManager m_Shifts;

        private bool m_ReportMet;
        private string m_Told;
        private float m_ToldUntil;
        private float m_PaidHideTime;
        private float m_MoneySpeed;
        private float m_TimerUnpop;
        private float m_MoneyUnpop;

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            root.StretchToParentSize();
            root.pickingMode = PickingMode.Ignore;

            m_Timer = root.Q("timer");
            m_MoneyPanel = root.Q("money");
            m_QuotaPanel = root.Q("quota");
            m_TimerValue = root.Q<Label>("timerValue");
            m_MoneyValue = root.Q<Label>("moneyValue");
            m_QuotaValue = root.Q<Label>("quotaValue");
            m_PaidMoney = root.Q<Label>("paidMoney");
            m_Notice = root.Q<Label>("notice");
            m_GameOver = root.Q("gameOver");
            m_GameOverText = root.Q<Label>("gameOverText");
            m_Report = root.Q("report");
            m_ReportTitle = root.Q<Label>("reportTitle");
            m_ReportVerdict = root.Q<Label>("reportVerdict");
            m_ReportEarned = root.Q<Label>("reportEarned");
            m_ReportLate = root.Q<Label>("reportLate");
            m_ReportBalance = root.Q<Label>("reportBalance");
            m_ReportNext = root.Q<Label>("reportNext");
            m_GraphTop = root.Q<Label>("graphTop");
            m_GraphQuota = root.Q<Label>("graphQuota");
            m_GraphEnd = root.Q<Label>("graphEnd");
            m_Graph = new EarningsGraph(root.Q("graph"));
            m_ShownSeconds = m_ShownMoney = m_ShownEarned = m_ShownQuota = m_ShownNext = -1;
            m_DisplayMoney = -1f;
            m_ReportShift = 0;

            // This is a static event, so it is unsubscribed in OnDisable; otherwise a disabled HUD
            // would still be called.
            HudNotice.Shown += OnNotice;
        }

        private void OnDisable()
        {
            HudNotice.Shown -= OnNotice;
            // Unhooking here and clearing the fields lets Update hook the current instances again
            // after re-enabling.
            Follow(null);
            FollowShifts(null);
        }

        /// <summary>Keeps a line the game tells the player, to be shown under the clock for a while.</summary>
        private void OnNotice(string text)
        {
            m_Told = text;
            // A newer line replaces the old one and restarts its time.
            m_ToldUntil = Time.unscaledTime + noticeShowTime;
        }

        private void Follow(MegaFurnace furnace)
        {
            if (m_Furnace != null)
            {
                m_Furnace.Paid -= OnPaid;
            }
            m_Furnace = furnace;
            if (m_Furnace != null)
            {
                m_Furnace.Paid += OnPaid;
            }
            // The number it could have been counting up to is gone.
            m_DisplayMoney = -1f;
        }

        private void FollowShifts(ShiftManager shifts)
        {
            if (m_Shifts != null)
            {
                m_Shifts.ShiftEnded -= OnShiftEnded;
            }
            m_Shifts = shifts;
            if (m_Shifts != null)
            {
                m_Shifts.ShiftEnded += OnShiftEnded;
            }
            // No number of the previous cave is on its way to the new one.
            m_ReportShift = 0;
        }

        private void Update()
        {
            // The instances can change, for example with a new cave. The handlers always follow
            // whichever instance is current.
            if (m_Furnace != MegaFurnace.Instance)
            {
                Follow(MegaFurnace.Instance);
            }
            if (m_Shifts != ShiftManager.Instance)
            {
                FollowShifts(ShiftManager.Instance);
            }

            // visible rather than display, so the hidden panels keep their place in the layout.
            bool active = m_Furnace != null && m_Shifts != null;
            m_Timer.visible = active;
            m_MoneyPanel.visible = active;
            m_QuotaPanel.visible = active;
            m_QuotaPanel.EnableInClassList(QuotaFocusClass, FirstShiftGoals.HighlightQuota);

            CoopPlayer local = CoopPlayer.Local;
            // Every ending in which the local player is swallowed shows this screen. An escape is
            // one of them, with its own class and text.
            bool gameOver = local != null && local.IsSwallowed;
            m_GameOver.EnableInClassList(GameOverHiddenClass, !gameOver);
            if (gameOver)
            {
                m_GameOver.EnableInClassList(GameOverEscapedClass, local.IsEscaped);
                // An escape comes before the collapse, and the collapse before plain swallowing.
                string verdict = local.IsEscaped ? EscapedText
                    : m_Shifts != null && m_Shifts.IsCollapsing ? BuriedText : SwallowedText;
                float restart = m_Shifts != null ? m_Shifts.RestartSecondsLeft : -1f;
                // A negative value means no restart is pending, and the line is left out. Rounding
                // up shows 0.2 s as "1 с".
                if (restart >= 0f)
                {
                    verdict += "\n\nНо смену можно переиграть: последнее сохранение загрузится через "
                        + Mathf.CeilToInt(restart) + " с";
                }
                m_GameOverText.text = verdict;
            }

            // Passing the game-over state hides the report and the notices behind the verdict.
            UpdateReport(gameOver);
            UpdateNotice(gameOver);

            float now = Time.unscaledTime;
            // These expiries run even when inactive, so a pop or a paid line never gets stuck when
            // the furnace goes away.
            if (now >= m_PaidHideTime)
            {
                m_PaidMoney.AddToClassList(PaidHiddenClass);
            }
            if (now >= m_TimerUnpop)
            {
                m_Timer.RemoveFromClassList(BeatClass);
            }
            if (now >= m_MoneyUnpop)
            {
                m_MoneyPanel.RemoveFromClassList(PopClass);
                m_QuotaPanel.RemoveFromClassList(PopClass);
            }

            if (!active)
            {
                return;
            }

            float dt = Time.unscaledDeltaTime;
            bool starving = m_Furnace.IsStarving;

            // Rounded up: 60.0 s is still "1:00", not "0:59".
            int seconds = Mathf.CeilToInt(m_Shifts.SecondsLeft);
            if (seconds != m_ShownSeconds)
            {
                // The beat fires only when the count goes down. A jump up, or the first write from
                // -1, stays silent.
                if (starving && seconds < m_ShownSeconds)
                {
                    Beat(seconds);
                }
                m_ShownSeconds = seconds;
                m_TimerValue.text = Clock(seconds);
            }
            // The timer also looks low while the cave is sucking.
            m_Timer.EnableInClassList(LowClass, starving || m_Shifts.IsSucking);

            int earned = m_Shifts.Earned;
            int quota = m_Shifts.Quota;
            if (earned != m_ShownEarned || quota != m_ShownQuota)
            {
                m_ShownEarned = earned;
                m_ShownQuota = quota;
                m_QuotaValue.text = earned + " / " + quota + " $";
                m_QuotaPanel.EnableInClassList(QuotaMetClass, earned >= quota);
            }

            int money = m_Furnace.Money;
            // On the first frame, or after switching furnace, the display snaps to the real
            // amount.
            if (m_DisplayMoney < 0f)
            {
                m_DisplayMoney = money;
            }
            if (!Mathf.Approximately(m_DisplayMoney, money))
            {
                // The speed is kept until the target is reached. OnPaid sets it for gains; any
                // other change counts over countTime, for example 300 to 240 at 100 per second.
                if (m_MoneySpeed <= 0f)
                {
                    m_MoneySpeed = Mathf.Abs(money - m_DisplayMoney) / countTime;
                }
                // MoveTowards never overshoots, so the count lands exactly on the money.
                m_DisplayMoney = Mathf.MoveTowards(m_DisplayMoney, money, m_MoneySpeed * dt);
            }
            else
            {
                // Cleared once reached, so the next change gets a speed of its own.
                m_MoneySpeed = 0f;
            }
            int shown = Mathf.RoundToInt(m_DisplayMoney);
            if (shown != m_ShownMoney)
            {
                m_ShownMoney = shown;
                m_MoneyValue.text = shown + " $";
            }
        }

        private static string Clock(int seconds)
        {
            // For example, 125 s reads "2:05".
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        private void UpdateReport(bool gone)
        {
            // After switching shift managers, m_ReportShift is 0, so no report shows until
            // ShiftEnded from the current manager brings a matching shift number.
            bool shown = !gone && m_Shifts != null && m_Shifts.InReport && m_ReportShift == m_Shifts.Shift;
            m_Report.EnableInClassList(ReportHiddenClass, !shown);
            if (!shown)
            {
                return;
            }
            m_Graph.Tick(Time.unscaledDeltaTime);
            int next = Mathf.CeilToInt(m_Shifts.ReportSecondsLeft);
            // The text is rewritten only when the whole second changes.
            if (next == m_ShownNext)
            {
                return;
            }
            m_ShownNext = next;
            m_ReportNext.text = m_ReportMet
                ? "Подготовка к следующей смене через " + next + " с"
                : "Мегапечь голодна. Она придёт за вами через " + next + " с";
        }

        /// <summary>Shows the last line told to the player, or otherwise a warning while the cave shakes.</summary>
        private void UpdateNotice(bool gone)
        {
            bool told = !gone && Time.unscaledTime < m_ToldUntil;
            bool shaken = !gone && m_Shifts != null && m_Shifts.Tremor > 0f;
            // A told line takes priority over the tremor warning.
            m_Notice.EnableInClassList(NoticeHiddenClass, !told && !shaken);
            m_Notice.EnableInClassList(NoticeToldClass, told);
            if (told)
            {
                m_Notice.text = m_Told;
                return;
            }
            if (!shaken)
            {
                return;
            }
            // The collapse comes first, then the last shift, then an ordinary tremor.
            m_Notice.text = m_Shifts.IsCollapsing ? "ЗЕМЛЕТРЯСЕНИЕ!" : m_Shifts.Shift >= m_Shifts.LastShift
                ? "Последняя смена: шахта рухнет. Вентиляция в дальней стене!"
                : "Пещера трясётся: ищите вентиляцию в дальней стене шахты";
        }

        /// <summary>Fills in the shift's report and starts drawing its graph of earnings.</summary>
        private void OnShiftEnded(ShiftManager.Report report)
        {
            m_ReportShift = report.Shift;
            m_ReportMet = report.Met;
            // The text below would otherwise stop updating where the previous report stopped it.
            m_ShownNext = -1;
            m_Report.EnableInClassList(ReportMissedClass, !report.Met);
            m_ReportTitle.text = "Смена " + report.Shift + " окончена";
            m_ReportVerdict.text = report.Met ? "Квота выполнена" : "Квота не выполнена";
            m_ReportEarned.text = "Заработано за смену: " + report.Earned + " $ из " + report.Quota + " $";
            // The line stays hidden when nobody had to be returned.
            m_ReportLate.EnableInClassList(ReportLineHiddenClass, report.LateCount == 0);
            m_ReportLate.text = report.LocalLate
                ? "Вас не было на базе: вы возвращены"
                : "Возвращено на базу из шахты: " + report.LateCount;
            m_ReportBalance.text = "Общий счёт: " + report.Balance + " $";
            m_Graph.Show(report.Times, report.Totals, report.Length, report.Quota);
            m_GraphTop.text = Mathf.RoundToInt(m_Graph.Top) + " $";
            m_GraphQuota.text = "квота " + report.Quota + " $";
            // The caption is placed at the quota's height. Top is a float, so this division is not
            // integer. For example, quota 400 over a top of 598 gives about 33%.
            m_GraphQuota.style.top = Length.Percent(100f * (1f - report.Quota / m_Graph.Top));
            m_GraphEnd.text = Clock(Mathf.RoundToInt(report.Length));
        }

        private void Beat(int seconds)
        {
            m_Timer.AddToClassList(BeatClass);
            m_TimerUnpop = Time.unscaledTime + popTime;
            // With tickRise 30, a tick at 30 s or more plays at 0.45, one at 15 s plays at 0.725,
            // and one at 0 s plays at 1. The Max guards against a zero rise.
            float t = 1f - Mathf.Clamp01(seconds / Mathf.Max(1f, tickRise));
            tickSound.Play(hudAudio, Mathf.Lerp(tickVolume.x, tickVolume.y, t));
        }

        private void OnPaid(int money)
        {
            // Zero or negative payments show no line and no pop.
            if (money <= 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            m_PaidMoney.text = "+" + money + " $";
            m_PaidMoney.AddToClassList(PaidFreshClass);
            m_PaidMoney.RemoveFromClassList(PaidHiddenClass);
            // Next frame, so it is laid out in the state it is about to leave.
            m_PaidMoney.schedule.Execute(() => m_PaidMoney.RemoveFromClassList(PaidFreshClass)).ExecuteLater(30);
            m_PaidHideTime = now + paidShowTime;
            m_MoneyPanel.AddToClassList(PopClass);
            m_QuotaPanel.AddToClassList(PopClass);
            m_MoneyUnpop = now + popTime;
            // Bigger gains take a little longer to count up, at most 0.6 s more.
            m_MoneySpeed = money / (countTime + Mathf.Min(0.6f, money / 200f));
        }
    }
}
