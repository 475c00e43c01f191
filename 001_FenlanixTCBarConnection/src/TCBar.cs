namespace FenlanixTCBar
{
    /// <summary>
    /// The bar device whose feedback ProcessFeedback handles.
    /// </summary>
    public class TCBar
    {
    }
}
