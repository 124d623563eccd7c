/*
 * Publishes this component as a static instance in Awake and exposes the DissonanceComms on the
 * same GameObject. That component is fetched on first use and cached, and its local player name is
 * used as the Dissonance name.
 */
using UnityEngine;


namespace ObraLia
{
using Dissonance;

public class ObraLiaDissonanceManager : MonoBehaviour
{
    public static ObraLiaDissonanceManager instance;

        private DissonanceComms dissonanceComms;
        public DissonanceComms DissonanceComm => dissonanceComms ??= GetComponent<DissonanceComms>();

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// ディソナンスのプレイヤー名を取得する
        /// </summary>
        public string GetDissonanceName()
        {
            return DissonanceComm.LocalPlayerName;
        }
    }
}
