/*
 * Keeps one name plate per remote player. On each player-list update from the room manager, it
 * hides all pooled plates and creates enough new ones from the prefab to cover the non-local
 * players. It then activates and initializes the first plates against those players in list order.
 * The event subscription is added in Start and removed in OnDestroy, and OnDisable destroys all
 * plates.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ObraLia
{
    public class ObraLiaUserNameUIManager : MonoBehaviour
    {
        [SerializeField]
        private ObraLiaUserNameUI userNamePrefab;
        [SerializeField]
        private RectTransform nameUIRoot;

        [SerializeField]
        private List<ObraLiaUserNameUI> nameUIList = new();

        private void Start()
        {
            ObraLiaGameManager.Instance.RoomManager.OnPlayerListUpdated += UpdatePlayerNameUIList;
        }

        private void OnDestroy()
        {
            // During shutdown the game manager may already be gone, in which case there is nothing
            // to unsubscribe from.
            if (ObraLiaGameManager.Instance == null) { return; }
            ObraLiaGameManager.Instance.RoomManager.OnPlayerListUpdated -= UpdatePlayerNameUIList;
        }

        private void UpdatePlayerNameUIList(List<ObraLiaPlayerManagerMirror> players)
        {
            // The local player gets no plate.
            var notLocal = players.Where(o => !o.isLocalPlayer).ToList();
            // Plates that destroyed themselves with their player leave the pool.
            nameUIList.RemoveAll(nameUi => nameUi == null);

            foreach (ObraLiaUserNameUI nameUi in nameUIList)
            {
                // Plates beyond the new player count stay hidden in the pool for later reuse.
                nameUi.gameObject.SetActive(false);
            }

            // UIの生成
            while (nameUIList.Count < notLocal.Count)
            {
                var uiInstance = Instantiate(userNamePrefab, nameUIRoot);
                nameUIList.Add(uiInstance);
            }

            for (var i = 0; i < notLocal.Count; i++)
            {
                var ui = nameUIList[i];
                ui.gameObject.SetActive(true);
                // Each plate can be rebound to a different player here. Its OnEnable clears the
                // cached voice state when it is reactivated.
                ui.Initialize(notLocal[i]);
            }
        }

        public void OnDisable()
        {
            for (var i = nameUIList.Count - 1; i >= 0; i--)
            {
                var namePlateElement = nameUIList[i];
                if (namePlateElement == null) { continue; }
                // The next player-list update after re-enabling creates the plates again from the
                // prefab.
                if (namePlateElement.gameObject) Destroy(namePlateElement.gameObject);
            }
            nameUIList.Clear();
        }
    }
}
