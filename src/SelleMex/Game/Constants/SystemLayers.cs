namespace SelleMex.Game.Constants
{
    /// <summary>
    /// Named system layers; the value is the Layer a system runs in.
    /// </summary>
    public enum SystemLayers
    {
        Layer1 = 1
    }
}
