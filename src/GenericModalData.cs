using System;

/// <summary>
/// What a generic modal shows: a title, a body and its buttons. Given a confirm action it asks with
/// two buttons, and the first runs the action; otherwise it tells with one.
/// </summary>
public class GenericModalData
{
    public enum ButtonType
    {
        OneButton,
        TwoButton
    }

    public string titleText = string.Empty;
    public string bodyText = string.Empty;
    public ButtonType buttonType = ButtonType.OneButton;
    public bool showClose;
    public string buttonOneText = "OK";
    public Action onConfirm;

    public GenericModalData()
    {
    }

    public GenericModalData(string titleText, string bodyText)
    {
        this.titleText = titleText;
        this.bodyText = bodyText;
    }

    public GenericModalData(string titleText, string bodyText, Action onConfirm) : this(titleText, bodyText)
    {
        this.onConfirm = onConfirm;
        buttonType = ButtonType.TwoButton;
        buttonOneText = "Yes";
    }
}
