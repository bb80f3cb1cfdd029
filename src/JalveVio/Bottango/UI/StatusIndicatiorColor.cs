/*
 * Three colours a StatusIndicator can show: red, yellow, green.
 */
namespace JalveVio.Bottango.UI
{
    public enum StatusIndicatiorColor
    {
        Red,
        Yellow,
        Green
    }
}
