namespace JalveVio.Bottango.UI
{
    /// <summary>
    /// A whole-number field bound to a setting; text that is not a whole number is no edit.
    /// </summary>
    public class StudioIntInputField : StudioInputField<int>
    {
        protected override bool TryRead(string input, out int value)
        {
            return int.TryParse(input, out value);
        }
    }
}
