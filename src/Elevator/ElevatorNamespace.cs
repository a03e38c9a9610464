// ResourcePiece.cs names this namespace in a using line but uses nothing from it; it holds no types.
namespace WeldeRia.Elevator
{
}
