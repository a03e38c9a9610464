using WeldeRia.Digging;
using Unity.Netcode;

namespace WeldeRia.Vehicles
{
    public partial class Tractor
    {
        /// <summary>
        /// Every machine redraws the bed whenever the server rewrites a slot, and hears a bucket
        /// go in or come out. The Adds that lay out the six empty slots at spawn only redraw, so a
        /// fresh tractor makes no sound.
        /// </summary>
        private void OnBedChanged(NetworkListEvent<ItemStack> change)
        {
            RefreshBed();
            if (change.Type != NetworkListEvent<ItemStack>.EventType.Value)
                return;
            if (change.PreviousValue.IsEmpty && !change.Value.IsEmpty)
                bedStoreSound.Play(bedAudio);
            else if (!change.PreviousValue.IsEmpty && change.Value.IsEmpty)
                bedTakeSound.Play(bedAudio);
        }
    }
}
