namespace kabala.ui
{
    /// <summary>
    /// The designers' button with BorderSize/BorderColor: KStyle's NullBorderButton.
    /// </summary>
    public class KButton : KStyle.NullBorderButton
    {
    }
}
