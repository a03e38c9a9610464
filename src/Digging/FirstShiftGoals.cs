using UnityEngine;
using WeldeRia.Bots;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The guided first shift, as noticeboard lines handed out one at a
    /// time:
    ///  1. A bucket and a coal — take the bucket, break the coal with the
    ///     pickaxe, gather the pieces with the bucket.
    ///  2. The coal on the furnace — carry it over, set the bucket on the
    ///     belt.
    ///  3. The lever — switch the belt on; the payment into the shift quota
    ///     ends the lesson.
    /// The steps are read from the scene each time, so a bucket already on
    /// the belt is step three however it got there.
    /// </summary>
    public static class FirstShiftGoals
    {
        private const float PaidSeconds = 7f;

        // For this long after a bucket was last seen on the belt, the guide
        // does not fall back to an earlier step, and a payment still counts.
        private const float TransitSeconds = 10f;

        // How close a lump of coal must lie to count as still to collect.
        private const float CoalNearby = 6f;

        private static CoopPlayer s_Player;
        private static MegaFurnace s_Furnace;
        private static Step s_Step;
        private static bool s_DugCoal;
        private static int s_PaidMoney;
        private static float s_PaidUntil;
        private static bool s_Subscribed;

        /// <summary>
        /// True while the payment message is shown: the quota panel is
        /// highlighted then.
        /// </summary>
        public static bool HighlightQuota
            => s_Step == Step.Paid && Time.unscaledTime < s_PaidUntil;

        /// <summary>
        /// The noticeboard text for the first-time shift, or null.
        /// </summary>
        public static string Current()
        {
            // Subscribes once, on the first call; later calls only read the flag.
            if (!s_Subscribed)
            {
                s_Subscribed = true;
                CoopPlayer.LocalDug += OnDug;
            }

            var player = CoopPlayer.Local;
            // A different local player, or none, sends the guide back to the first step and clears
            // the coal and belt memory.
            if (player != s_Player) Restart(player);

            // Runs before the early returns, so the Paid handler always sits on the current
            // furnace and on no other.
            FollowFurnace(MegaFurnace.Instance);

            if (TutorialProgress.FirstShiftDone) return null;
            if (player == null || player.IsSwallowed || s_Furnace == null) return null;

            // The payment line shows for PaidSeconds of unscaled time; the first call after that
            // marks the first shift done.
            if (s_Step == Step.Paid)
            {
                if (Time.unscaledTime < s_PaidUntil)
                    return "+" + s_PaidMoney + " $ в квоту смены. Выполните её до конца смены!";
                TutorialProgress.FirstShiftDone = true;
                return null;
            }

            // Outside the ready screen and a running shift (the report, the furnace taking the
            // crew, the collapse), the guide stays silent.
            var shift = ShiftManager.Instance;
            if (shift != null && shift.Current != ShiftManager.Phase.Ready && shift.Current != ShiftManager.Phase.Work)
                return null;

            var inferred = Infer(player);
            // Any step from Lever up means a bucket is on the belt now.
            if (inferred >= Step.Lever) s_LastOnBelt = Time.unscaledTime;
            var inTransit = s_Step >= Step.Lever
                            && Time.unscaledTime - s_LastOnBelt < TransitSeconds;
            // A bucket that leaves the belt, for example into the furnace, keeps the step for
            // TransitSeconds. If it was last seen at 20 s, the step holds until 30 s and then
            // follows the scene again.
            if (inferred >= Step.Lever || !inTransit) s_Step = inferred;
            return Text(player);
        }

        private static void Restart(CoopPlayer player)
        {
            s_Player = player;
            s_Step = Step.TakeBucket;
            s_DugCoal = false;
            s_PaidUntil = 0f;
            // Negative infinity makes the time since the belt infinite, so no transit holds before
            // a bucket is first seen.
            s_LastOnBelt = float.NegativeInfinity;
        }

        private static void FollowFurnace(MegaFurnace furnace)
        {
            if (furnace == s_Furnace) return;
            if (s_Furnace != null) s_Furnace.Paid -= OnPaid;
            s_Furnace = furnace;
            if (s_Furnace != null) s_Furnace.Paid += OnPaid;
        }

        private static void OnDug(RockType rock)
        {
            if (rock == RockType.Coal) s_DugCoal = true;
        }

        private static void OnPaid(int money)
        {
            // Only a payment that follows a bucket on the belt counts.
            if (s_Step < Step.Lever && Time.unscaledTime - s_LastOnBelt >= TransitSeconds)
                return;
            // A second payment while the message shows keeps the first amount and timer.
            if (s_Step == Step.Paid || TutorialProgress.FirstShiftDone) return;
            s_Step = Step.Paid;
            s_PaidMoney = money;
            // Unscaled time, so a pause or a change of time scale does not stretch the message.
            s_PaidUntil = Time.unscaledTime + PaidSeconds;
        }

        private static Step Infer(CoopPlayer player)
        {
            // A filled bucket already on the belt is step three, however it
            // got there.
            if (BucketOnBelt())
                return s_Furnace.ConveyorOn ? Step.Riding : Step.Lever;

            var bucket = player.SlotOf(ItemType.Bucket);
            if (bucket < 0) return Step.TakeBucket;
            // A filled bucket in any slot also counts, not only in the slot SlotOf returns.
            if (player.GetSlot(bucket).Count > 0 || FilledBucketHeld(player)) return Step.PutOnBelt;
            // s_DugCoal is only cleared by Restart, so once coal was dug the guide never goes back
            // to BreakCoal.
            return s_DugCoal || CoalLiesNear(player.transform.position)
                ? Step.Collect
                : Step.BreakCoal;
        }

        private static bool FilledBucketHeld(CoopPlayer player)
        {
            for (var i = 0; i < player.SlotCount; i++)
            {
                var stack = player.GetSlot(i);
                if (stack.Item == ItemType.Bucket && stack.Count > 0) return true;
            }
            return false;
        }

        private static bool BucketOnBelt()
        {
            foreach (var item in WorldItem.All)
                if (item != null && item.Item == ItemType.Bucket
                                 && item.Content.Count != 0
                                 && s_Furnace.IsOnBelt(item.transform.position))
                    return true;
            return false;
        }

        private static bool CoalLiesNear(Vector3 position)
        {
            // Squared lengths avoid a square root: 6 becomes 36.
            const float nearSqr = CoalNearby * CoalNearby;
            foreach (var lump in ResourcePiece.All)
                if (lump != null && lump.Rock == RockType.Coal
                    && (lump.transform.position - position).sqrMagnitude <= nearSqr)
                    return true;
            return false;
        }

        private static string Text(CoopPlayer player)
        {
            switch (s_Step)
            {
                case Step.TakeBucket:
                    if (player.HasFreeSlot)
                        return "Возьмите ведро [E]";
                    var shovel = player.SlotOf(ItemType.Shovel);
                    return shovel < 0
                        ? "Чтобы взять ведро, освободите руку [G]"
                        : "Чтобы взять ведро, выбросьте лопату: [" + (shovel + 1) + "], затем [G]";
                case Step.BreakCoal:
                    var pickaxe = player.SlotOf(ItemType.Pickaxe);
                    if (pickaxe < 0)
                        return "Отбейте кусок угля";
                    return player.SelectedSlot != pickaxe
                        ? "Возьмите кирку [" + (pickaxe + 1) + "] и отбейте кусок угля"
                        : "Отбейте киркой кусок угля [ЛКМ]";
                case Step.Collect:
                    var bucket = player.SlotOf(ItemType.Bucket);
                    return bucket >= 0 && player.SelectedSlot != bucket
                        ? "Возьмите ведро [" + (bucket + 1) + "] и соберите куски [ЛКМ]"
                        : "Соберите куски угля ведром [ЛКМ]";
                case Step.PutOnBelt:
                    return "Отнесите ведро к Мегапечи и поставьте на ленту [G]";
                case Step.Lever:
                    return "Включите конвейер рычагом у ленты [E]";
                default:
                    return "Лента везёт ведро в печь";
            }
        }

        // When a bucket was last seen on the belt.
        private static float s_LastOnBelt = float.NegativeInfinity;

        /// <summary>
        /// The comparisons with Step.Lever depend on this declaration order.
        /// </summary>
        private enum Step
        {
            TakeBucket,
            BreakCoal,
            Collect,
            PutOnBelt,
            Lever,
            Riding,
            Paid
        }
    }
}
