namespace JalveVio.Bottango.UI
{
    /// <summary>
    /// A text field bound to a setting.
    /// </summary>
    public class StudioStringInputField : StudioInputField<string>
    {
        protected override bool TryRead(string input, out string value)
        {
            value = input;
            return true;
        }
    }
}
