/*
 * Shows a modal dialog in one of two layouts: a single OK button in group 1, or OK plus cancel in
 * group 2. Each Show method sets the body text, stores its callbacks and switches which button
 * group is active before revealing baseElement. The listeners added once in Awake hide the dialog
 * and then invoke the stored callback. Context-menu entries let each layout be tried from the
 * editor.
 */
using System;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObraLia
{
    public class ObraLiaDialogUIManager : MonoBehaviour
    {
        [SerializeField] private GameObject baseElement;

        [SerializeField] private TMP_Text bodyText;

        [SerializeField] private GameObject buttonGroup1;
        [SerializeField] private Button okButton1;

        [SerializeField] private GameObject buttonGroup2;
        [SerializeField] private Button okButton2;
        [SerializeField] private Button cancelButton;

        /// <summary>
        /// Callbacks are stored per layout and overwritten by the next Show call of that layout.
        /// They may be null because invocation is null-conditional.
        /// </summary>
        private Action okAction1;
        private Action okAction2;
        private Action cancelAction;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            // The dialog starts hidden, so it appears only through a Show method.
            baseElement.SetActive(false);
            // Listeners are added once in Awake; each button hides first, then runs its stored
            // action, so an action that opens a new dialog keeps it shown.
            okButton1.onClick.AddListener(() =>
            {
                HideDialog();
                okAction1?.Invoke();
            });
            okButton2.onClick.AddListener(() =>
            {
                HideDialog();
                okAction2?.Invoke();
            });
            cancelButton.onClick.AddListener(() =>
            {
                HideDialog();
                cancelAction?.Invoke();
            });
        }

        public void ShowDialogOk(string text, Action okAction, string buttonText = "OK")
        {
            bodyText.text = text;
            okAction1 = okAction;
            buttonGroup1.SetActive(true);
            buttonGroup2.SetActive(false);
            baseElement.SetActive(true);

            // The label text is written to the first TMP_Text under okButton1. The yes/no layout
            // keeps whatever labels its buttons already have.
            okButton1.GetComponentInChildren<TMP_Text>().text = buttonText;
        }

        public void ShowDialogYesAndNo(string text, Action okAction, Action cancelAction)
        {
            bodyText.text = text;
            okAction2 = okAction;
            this.cancelAction = cancelAction;
            buttonGroup1.SetActive(false);
            buttonGroup2.SetActive(true);
            baseElement.SetActive(true);
        }

        public void HideDialog()
        {
            Debug.Log("HideDialog");
            baseElement.SetActive(false);
        }

        [ContextMenu("Test ShowDialog1")]
        private void TestShowDialog1()
        {
            ShowDialogOk("This is a test message for Dialog 1", null);
        }

        [ContextMenu("Test ShowDialog2")]
        private void TestShowDialog2()
        {
            ShowDialogYesAndNo("This is a test message for Dialog 2", null, null);
        }

        [ContextMenu("Test HideDialog")]
        private void TestHideDialog()
        {
            HideDialog();
        }

    }
}
