namespace WeldeRia.Digging
{
    // What the player does at the shop console.
    public enum ShopAction : byte { Add, Remove, Clear, Order, Tier }
}
