using UnityEngine;
using Unity.Netcode;

namespace WeldeRia.Digging
{
    public partial class ShopTerminal
    {
        /// <summary>
        /// A button pressed on some client's screen. Only the server writes the cart, so two
        /// players pressing at once cannot push a line past its limit, and it answers only a
        /// player who stands at the screen.
        /// </summary>
        /// <param name="item">Add and Remove: the entry's index across all tiers.</param>
        [Rpc(SendTo.Server)]
        private void PressRpc(ShopAction action, byte item, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (!NetworkManager.ConnectedClients.TryGetValue(sender, out var client))
                return;
            NetworkObject playerObject = client.PlayerObject;
            // Server-side reach check against the sender's own player object. Senders with no
            // player object are ignored.
            if (playerObject == null || Vector3.Distance(playerObject.transform.position, screen.position) > useRange)
                return;

            switch (action)
            {
                case ShopAction.Add:
                    ShopEntry entry = entries[item];
                    // A client's page can show a tier as open before its quests have come in, so
                    // the server decides, by the page's own rule: with no quests yet every tier is
                    // open.
                    if (m_Quests != null && !m_Quests.IsTierOpen(entry.tier)) { NoticeRpc(Notice.Locked, 0); return; }
                    // A line with nothing on sale in this tier has no cart line to count in.
                    if (!entry.Sold) return;
                    // At the limit the press does nothing: a machine stops at its spots, the rest
                    // at 9.
                    if (m_Cart[item] < Limit(item)) m_Cart[item]++;
                    break;
                case ShopAction.Remove:
                    if (m_Cart[item] > 0) m_Cart[item]--;
                    break;
                case ShopAction.Clear:
                    ClearCart();
                    break;
                case ShopAction.Order:
                    Order();
                    break;
            }
        }

        /// <summary>
        /// The shop's answer to an order, on every screen, since everyone shares the cart: the
        /// status line says it, takes the answer's colour and fades back, and a refusal rattles
        /// the line. All of it runs on unscaled time, as AnimateNotice and Update read it.
        /// </summary>
        /// <param name="amount">Ordered: the total paid. NoMoney: how much is missing.</param>
        [Rpc(SendTo.Everyone)]
        private void NoticeRpc(Notice notice, int amount)
        {
            bool ordered = notice == Notice.Ordered || notice == Notice.OrderedMachines;
            statusText.text = notice switch
            {
                Notice.Ordered => "Заказ оплачен: " + amount + " $. Товар вылетит из трубы справа.",
                Notice.OrderedMachines => "Заказ оплачен: " + amount + " $. Техника уже стоит у магазина.",
                Notice.NoMoney => "Не хватает " + amount + " $. Сдайте в Мегапечь ещё породы.",
                Notice.EmptyCart => "Корзина пуста: сначала выберите товар.",
                Notice.Locked => "Этот уровень ещё закрыт: выполните его задания.",
                _ => "Технике негде встать: освободите места у магазина.",
            };
            float now = Time.unscaledTime;
            m_NoticeEnd = now + noticeTime;
            m_NoticeColorStart = now;
            m_NoticeColor = ordered ? orderedColor : refusedColor;
            if (ordered)
            {
                orderedSound.Play(screenAudio, 1f);
                return;
            }
            m_ShakeStart = now;
            refusedSound.Play(screenAudio, 1f);
        }
    }
}
