using JalveVio.Core.UI;
using TMPro;
using UnityEngine;

/// <summary>
/// A modal showing a GenericModalData: its title and body, the first button with its text, the
/// second button only when it asks with two, and the close only when asked. The first button runs
/// the confirm action when there is one; each button closes the modal.
/// </summary>
public class GenericModalMenu : BaseMenu
{
    [SerializeField] TextMeshProUGUI titleText;
    [SerializeField] TextMeshProUGUI bodyText;
    [SerializeField] TextMeshProUGUI buttonOneText;
    [SerializeField] GameObject buttonTwo;
    [SerializeField] GameObject closeButton;

    GenericModalData modalData;

    public void Configure(GenericModalData modalData)
    {
        this.modalData = modalData;

        titleText.text = modalData.titleText;
        bodyText.text = modalData.bodyText;
        buttonOneText.text = modalData.buttonOneText;
        buttonTwo.SetActive(modalData.buttonType == GenericModalData.ButtonType.TwoButton);
        closeButton.SetActive(modalData.showClose);
    }

    /// <summary>
    /// The modal closes before the action runs, so an action may show another modal.
    /// </summary>
    public void HandleButtonOne()
    {
        Hide();
        modalData.onConfirm?.Invoke();
    }

    /// <summary>
    /// The second button and the close.
    /// </summary>
    public void HandleClose() => Hide();
}
