namespace DriftCity.Game
{
    /// <summary>
    /// The values of DriftCar.DriftState. The car's model moves through 0 (not drifting), 1 (the
    /// drift held on the button) and 2 (released, sliding until the body lines up again); callers
    /// only need to tell "not drifting" from the other two.
    /// </summary>
    public static class DriftState
    {
        public const int None = 0;
    }
}
