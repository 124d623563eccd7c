/*
 * Drives the login screen: it checks that email and password are filled in, hands them to the game
 * manager's TryLogin and forwards the result through OnLoginResulted. A PlayerPrefs flag remembers
 * the remember-login toggle; when it is on, Start refills both fields from PlayerPrefs and a
 * successful login stores them again, and when it is off a login attempt blanks the stored values.
 * The login button's label shows a busy text until the result arrives. In debug mode with detailed
 * items enabled, an OnGUI button cycles the simulated role.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace ObraLia
{
    public class ObraLiaLoginUIManager : MonoBehaviour
    {

        readonly string LoginButtonStringDefault = "ログインする";
        readonly string LoginButtonStringTrying = "ログイン中...";

        readonly string EmailPrefsKey = "Email";
        readonly string passwordPrefsKey = "Password";
        readonly string loginInfoMemorizeTogglePrefsKey = "LoginInfoMemorize";

        [SerializeField] TMP_InputField emailInputField;
        [SerializeField] TMP_InputField passwordInputField;

        [SerializeField] Image emailRequireInputImage;
        [SerializeField] Image passwordRequireInputImage;

        [SerializeField] Button loginButton;
        TMP_Text _loginButtonLabel;
        /// <summary>
        /// Looked up once from the button's first child and cached; the button needs a TMP_Text as
        /// child 0.
        /// </summary>
        TMP_Text LoginButtonLabel => _loginButtonLabel ?? (_loginButtonLabel = loginButton.transform.GetChild(0).GetComponent<TMP_Text>());
        [SerializeField] TextMeshProUGUI versionLabel;

        [SerializeField] Toggle loginInfoMemorizeToggle;

        /// <summary>
        /// Label of the debug role button; replaced from RoleEnumToStringDic on the first OnGUI
        /// pass.
        /// </summary>
        string buttonText = "[デバッグ]あなたは支援スタッフ";

        Dictionary<RoleEnum, string> RoleEnumToStringDic = new Dictionary<RoleEnum, string>{
            {RoleEnum.UseApiResult, "[デバッグ] あなたの役割はログインで判定"},
            {RoleEnum.Counselor, "[デバッグ] あなたは常に支援スタッフ"},
            {RoleEnum.Client, "[デバッグ] あなたは常に利用者"},
        };

        /// <summary>
        /// True until the first debug OnGUI pass, which then sets the label for the current role
        /// without changing the role.
        /// </summary>
        bool init = true;

        /// <summary>
        ///  ログインボタンを押し、ログインを試みたときの hoge(通信結果,補足メッセージ)
        /// </summary>
        public event Action<LoginResultEnum, string> OnLoginResulted;

        public event Action OnLoginFailed;

        void Start()
        {
            loginButton.onClick.AddListener(TryLogin);

            emailRequireInputImage.gameObject.SetActive(false);
            passwordRequireInputImage.gameObject.SetActive(false);

            // The toggle state is stored as 1 or 0; a missing key reads as 0, so the toggle starts
            // off when nothing was saved.
            loginInfoMemorizeToggle.isOn = PlayerPrefs.GetInt(loginInfoMemorizeTogglePrefsKey, 0) == 1;


            // Selecting a field hides its required-input marker, which TryLogin shows when that
            // field is empty.
            emailInputField.onSelect.AddListener((v) =>
            {
                emailRequireInputImage.gameObject.SetActive(false);
            });

            passwordInputField.onSelect.AddListener((v) =>
            {
                passwordRequireInputImage.gameObject.SetActive(false);
            });

            // Registered after isOn is set from PlayerPrefs above, so that assignment does not
            // call the save handler.
            loginInfoMemorizeToggle.onValueChanged.AddListener(OnValueChangedLoginInfoMemorizeToggle);

            if (loginInfoMemorizeToggle.isOn)
            {
                emailInputField.text = PlayerPrefs.GetString(EmailPrefsKey, "");
                passwordInputField.text = PlayerPrefs.GetString(passwordPrefsKey, "");
            }


            string version = Application.version;
            versionLabel.text = "v" + version;

        }

        /// <summary>
        /// 必須項目が未入力になっていないか照合する
        /// 未入力の項目が一つでもあった場合は、ログイン処理中止
        /// </summary>
        void TryLogin()
        {
            // Both fields are checked before returning, so both markers appear when both are
            // empty.
            bool needInput = false;

            if (string.IsNullOrEmpty(emailInputField.text))
            {
                needInput = true;
                emailRequireInputImage.gameObject.SetActive(true);
            }
            if (string.IsNullOrEmpty(passwordInputField.text))
            {
                needInput = true;
                passwordRequireInputImage.gameObject.SetActive(true);
            }

            if (needInput)
            {
                Debug.Log("未入力の必須項目があるのでログイン試行をキャンセル");
                return;
            }

            // An off toggle blanks the stored credentials before the request is sent, whatever its
            // outcome.
            if (!loginInfoMemorizeToggle.isOn)
            {
                PlayerPrefs.SetString(EmailPrefsKey, string.Empty);
                PlayerPrefs.SetString(passwordPrefsKey, string.Empty);
                PlayerPrefs.Save();
            }

            LoginButtonLabel.text = LoginButtonStringTrying;

            ObraLiaGameManager.Instance.TryLogin(emailInputField.text, passwordInputField.text, (result, msg) =>
            {
                // Credentials are saved for any of these three results; other results leave
                // PlayerPrefs unchanged.
                if (result == LoginResultEnum.Success || result == LoginResultEnum.Login || result == LoginResultEnum.PatientConsent)
                {
                    if (loginInfoMemorizeToggle.isOn)
                    {
                        PlayerPrefs.SetString(EmailPrefsKey, emailInputField.text);
                        PlayerPrefs.SetString(passwordPrefsKey, passwordInputField.text);
                        PlayerPrefs.Save();
                    }
                }
                // The label is restored after the listeners run, whatever the result.
                OnLoginResulted?.Invoke(result, msg);
                LoginButtonLabel.text = LoginButtonStringDefault;
            });
        }

        void OnValueChangedLoginInfoMemorizeToggle(bool value)
        {
            PlayerPrefs.SetInt(loginInfoMemorizeTogglePrefsKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        void OnGUI()
        {
            if (!ObraLiaGameManager.Instance.Config.DebugMode)
            {
                return;
            }

            if (!ObraLiaGameManager.Instance.Config.IsDisplayDetailedDebugItems)
            {
                return;
            }

            // The init flag enters this block once without a click so the label matches the
            // current role.
            if (GUI.Button(new Rect(10, 10, 300, 30), buttonText) || init)
            {
                if (!init)
                {
                    var value = (int)ObraLiaGameManager.Instance.Config.SimulateRole;
                    // Adding 3 does not change the result modulo 3, so 0 becomes 1, 1 becomes 2
                    // and 2 becomes 0.
                    ObraLiaGameManager.Instance.Config.SimulateRole = (RoleEnum)((value + 3 + 1) % 3);
                }

                // The role must be one of the three keys of RoleEnumToStringDic.
                buttonText = RoleEnumToStringDic[ObraLiaGameManager.Instance.Config.SimulateRole];
                init = false;
            }
        }
    }
}
