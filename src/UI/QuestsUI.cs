/*
 * Drives the gameplay HUD panel that lists quests for the next shop tier, along with the session
 * code and the current first-shift goal. Update follows QuestBoard.Instance and rewires its
 * Changed event to Refresh. It also polls the session code and goal every frame and hides the
 * panel once no tier is left or there is no active local player. Refresh fills prebuilt quest line
 * elements and briefly adds a pop class whenever progress changes. The goal label gets a similar
 * pop when it switches from one goal to another.
 */
using System.Collections.Generic;
using WeldeRia.Digging;
using WeldeRia.Player;
using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    [RequireComponent(typeof(UIDocument))]
    public class QuestsUI : MonoBehaviour
    {
        const string HiddenClass = "quests--hidden";
        const string PopClass = "quests--pop";
        const string LineClass = "quest";
        const string LineHiddenClass = "quest--hidden";
        const string LineDoneClass = "quest--done";
        const string CodeHiddenClass = "session-code--hidden";
        const string GoalHiddenClass = "goal--hidden";
        const string GoalPopClass = "goal--pop";

        [Tooltip("Seconds the panel stays swollen after a quest has moved on.")]
        [SerializeField] float popTime = 0.14f;

        VisualElement m_Panel;
        Label m_Title;
        VisualElement m_Code;
        Label m_CodeValue;
        string m_ShownCode;
        QuestBoard m_Board;
        float m_Unpop;
        readonly List<VisualElement> m_Lines = new List<VisualElement>();
        /// <summary>
        /// −1 means there is no baseline yet, so the first fill after enabling or switching boards
        /// does not pop.
        /// </summary>
        int m_ShownSum = -1;
        VisualElement m_Goal;
        Label m_GoalText;
        string m_ShownGoal;
        float m_GoalUnpop;

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            root.StretchToParentSize();
            root.pickingMode = PickingMode.Ignore;
            m_Panel = root.Q("quests");
            m_Title = root.Q<Label>("questsTitle");
            m_Code = root.Q("sessionCode");
            m_CodeValue = root.Q<Label>("sessionCodeValue");
            m_ShownCode = null;
            m_Goal = root.Q("goal");
            m_GoalText = root.Q<Label>("goalText");
            m_ShownGoal = null;
            m_Goal.AddToClassList(GoalHiddenClass);
            m_Lines.Clear();
            // Quest lines are prebuilt in the document and collected by class, which caps how many
            // quests can be shown.
            root.Query<VisualElement>(null, LineClass).ToList(m_Lines);
            m_ShownSum = -1;
            Refresh();
        }

        void OnDisable() => Follow(null);

        void Follow(QuestBoard board)
        {
            if (m_Board != null) m_Board.Changed -= Refresh;
            m_Board = board;
            if (m_Board != null) m_Board.Changed += Refresh;
            m_ShownSum = -1;
            if (isActiveAndEnabled) Refresh();
        }

        void Update()
        {
            if (m_Board != QuestBoard.Instance) Follow(QuestBoard.Instance);
            ShowCode(SessionMenu.CurrentCode);

            var local = CoopPlayer.Local;
            // The quests shown belong to the tier after the open one, and the panel stays hidden
            // once that tier would be past the last.
            var tier = m_Board != null ? m_Board.OpenTier + 1 : 0;
            var open = m_Board != null && tier < ItemTypeExtensions.TierCount
                       && local != null && !local.IsSwallowed;
            m_Panel.EnableInClassList(HiddenClass, !open);
            if (Time.unscaledTime >= m_Unpop) m_Panel.RemoveFromClassList(PopClass);

            ShowGoal(FirstShiftGoals.Current());
        }

        void ShowGoal(string goal)
        {
            if (goal != m_ShownGoal)
            {
                // The pop runs only when one goal replaces another, not when a goal first appears
                // or is cleared.
                if (m_ShownGoal != null && goal != null)
                {
                    m_Goal.AddToClassList(GoalPopClass);
                    m_GoalUnpop = Time.unscaledTime + popTime;
                }
                m_ShownGoal = goal;
                m_GoalText.text = goal ?? string.Empty;
                m_Goal.EnableInClassList(GoalHiddenClass, goal == null);
            }
            if (Time.unscaledTime >= m_GoalUnpop) m_Goal.RemoveFromClassList(GoalPopClass);
        }

        void ShowCode(string code)
        {
            // The code is cached so the label and class are touched only when the code changes.
            if (code == m_ShownCode) return;
            m_ShownCode = code;
            m_CodeValue.text = code ?? string.Empty;
            m_Code.EnableInClassList(CodeHiddenClass, string.IsNullOrEmpty(code));
        }

        void Refresh()
        {
            // Skips the refresh until the panel exists and the board is spawned.
            if (m_Panel == null || m_Board == null || !m_Board.IsSpawned) return;
            var tier = m_Board.OpenTier + 1;
            if (tier >= ItemTypeExtensions.TierCount) return;

            m_Title.text = "Задания: уровень «" + ItemTypeExtensions.TierName(tier) + "»";
            var line = 0;
            // The tier is weighted into the sum so a tier change counts as a change even when
            // progress totals match. For tier 2 with progress 3 and 1, the sum is 200004.
            var sum = tier * 100000;
            for (var i = 0; i < m_Board.QuestCount && line < m_Lines.Count; i++)
            {
                var quest = m_Board.QuestAt(i);
                if (quest.shopTier != tier) continue;
                var element = m_Lines[line++];
                element.RemoveFromClassList(LineHiddenClass);
                element.EnableInClassList(LineDoneClass, m_Board.IsDone(i));
                element.Q<Label>("questText").text = quest.title;
                element.Q<Label>("questProgress").text = m_Board.ProgressText(i);
                sum += m_Board.ProgressOf(i);
            }
            // Hides any lines left over when the tier has fewer quests than there are lines.
            for (; line < m_Lines.Count; line++) m_Lines[line].AddToClassList(LineHiddenClass);

            if (m_ShownSum >= 0 && sum != m_ShownSum)
            {
                m_Panel.AddToClassList(PopClass);
                m_Unpop = Time.unscaledTime + popTime;
            }
            m_ShownSum = sum;
        }
    }
}
