/*
 * Detects long presses on a UI element. Pointer down starts a timer that Update advances every
 * frame, and OnLongPress fires once when requiredHoldTime is reached. In debug mode, holding until
 * the configured longer duration also flips the detailed-debug-items setting once. Pointer up
 * resets the timer and both one-shot flags, so every new press can fire again.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ObraLia
{
    public class LongPressButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private bool pointerDown;
        private float pointerDownTimer;
        [SerializeField] private float requiredHoldTime;

        // DisplayDetailedDebugItemsDuration 秒以上押下後に放すと、詳細デバッグのトグルを切り替える
        private float requiredHoldTime_detailedDebugItmes => ObraLiaGameManager.Instance.Config.DisplayDetailedDebugItemsDuration;

        public event Action OnLongPress;

        // 長押しイベントを１回に限定するフラグ
        bool _longPressEventExecuted = false;
        /// <summary>
        /// Set after the debug toggle fires for this press, so holding longer does not flip the
        /// setting back and forth each frame.
        /// </summary>
        bool _veryLongPressEventExecuted = false;
        
        public void OnPointerDown(PointerEventData eventData)
        {
            pointerDown = true;
            Debug.Log("OnPointerDown");
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // UIを離すと同時に、押下判定の状態をリセットする
            Reset();
            Debug.Log("OnPointerUp");
        }

        private void Update()
        {
            if (pointerDown)
            {
                pointerDownTimer += Time.deltaTime;
                // Both actions sit under this check, so the debug toggle can never fire before
                // requiredHoldTime. For example, with requiredHoldTime 1 and a debug duration of
                // 5, a 6-second hold fires OnLongPress at 1 second and the toggle at 5.
                if (pointerDownTimer >= requiredHoldTime)
                {
                    // 押下時間が必要なタイマー以上になった場合に１回だけイベントを発行する
                    if (!_longPressEventExecuted)
                    {
                        _longPressEventExecuted = true;
                        OnLongPress?.Invoke();
                        Debug.Log("Long press detected.");
                    }
                    
                    // デバッグモード時には一定時間押下後に、おまけの処理１を実行
                    if (ObraLiaGameManager.Instance.Config.DebugMode &&
                        pointerDownTimer >= requiredHoldTime_detailedDebugItmes &&
                        !_veryLongPressEventExecuted)
                    {
                        _veryLongPressEventExecuted = true;
                        Debug.Log("超ロングタップを検知");
                        
                        bool currentIsDisplayDetailedDebugItems = ObraLiaGameManager.Instance.Config.IsDisplayDetailedDebugItems;
                        ObraLiaGameManager.Instance.Config.UpdateIsDisplayDetailedDebugItems(!currentIsDisplayDetailedDebugItems);
                    }
                }
            }
        }

        /// <summary>
        /// 長押し判定のリセット
        /// </summary>
        private void Reset()
        {
            pointerDown = false;
            pointerDownTimer = 0;
            _longPressEventExecuted = false;
            _veryLongPressEventExecuted = false;
        }
    }
}
