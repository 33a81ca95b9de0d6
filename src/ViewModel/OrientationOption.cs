/*
 * Pairs an orientation value with its display text; instances can be created only within this
 * assembly.
 */
namespace CaptureMe.ViewModel
{
    public class OrientationOption
    {
        public string Description { get; private set; }
        public Orientation Orientation { get; private set; }

        internal OrientationOption(Orientation orientation, string description)
        {
            Orientation = orientation;
            Description = description;
        }
    }
}
