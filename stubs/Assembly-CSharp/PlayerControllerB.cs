// Stand-in for the game's GameNetcodeStuff.PlayerControllerB (Assembly-CSharp): a player (slots,
// held item, state, body), with the RPCs and steps the fixes patch.
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        // Counter raised by each thing slowing the player down (quicksand, water).
        public int isMovementHindered;
        public bool inSpecialInteractAnimation;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        // Slot 50: the item held outside the four regular slots.
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public bool activatingItem;

        public DeadBodyInfo deadBody;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public AudioReverbTrigger currentAudioTrigger;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public AudioSource currentVoiceChatAudioSource;

        // The local client takes control of this player object.
        public void ConnectClientToPlayerObject()
        {
            isPlayerControlled = true;
            if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = this;
            if (StartOfRound.Instance != null) StartOfRound.Instance.localPlayerController = this;
        }

        // Sent by a joining player once it controls its player object.
        public void SendNewPlayerValuesServerRpc()
        {
        }

        // Starts or ends a special animation and tells the server, which only the owner may do.
        public void UpdateSpecialAnimationValue(bool specialAnimation)
        {
            inSpecialInteractAnimation = specialAnimation;
            if (!IsOwner) Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
        }

        public void ResetZAndXRotation()
        {
            Vector3 angles = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(0f, angles.y, 0f);
        }

        // An item set down by this player: where it now lies (ship room, elevator).
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
        }

        // Whether another controlled player stands within checkRadius. Every slot of
        // allPlayerScripts is expected to hold a player.
        public bool NearOtherPlayers(float checkRadius = 10f)
        {
            foreach (PlayerControllerB other in StartOfRound.Instance.allPlayerScripts)
            {
                if (other == this || !other.isPlayerControlled) continue;
                if (Vector3.Distance(transform.position, other.transform.position) < checkRadius) return true;
            }
            return false;
        }

        // Effects heard while spectating this player; looks up the reverb presets in the scene.
        public void SetSpectatedPlayerEffects()
        {
            AudioReverbPresets presets = Object.FindObjectOfType<AudioReverbPresets>();
            if (presets == null) return;
        }

        // Every player: this player picked up the item; it goes to this player's hand.
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject obj)) return;
            GrabbableObject item = obj.GetComponent<GrabbableObject>();
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            obj.transform.SetParent(transform, true);
        }

        // Every player: this player threw its held item; it must be the item it holds.
        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out NetworkObject obj)) return;
            if (currentlyHeldObjectServer == null)
            {
                Debug.LogError("ThrowObjectClientRpc called for an object which is not the same as currentlyHeldObjectServer which is null, on client " + playerUsername);
                return;
            }
            GrabbableObject item = currentlyHeldObjectServer;
            item.transform.SetParent(null, true);
            item.transform.position = targetFloorPosition;
            item.isInElevator = droppedInElevator;
            item.isInShipRoom = droppedInShipRoom;
            Release(item);
        }

        // Every player: this player placed its held item on something.
        public void PlaceObjectClientRpc(NetworkObjectReference parentObjectTo, Vector3 placePositionOffset, NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out NetworkObject obj)) return;
            GrabbableObject item = obj.GetComponent<GrabbableObject>();
            if (currentlyHeldObjectServer != item)
            {
                Debug.LogError("PlaceObjectClientRpc : player " + playerUsername + " placed an object on object ( " + obj.name + " ) which is not equal to the object grabbed (" + (currentlyHeldObjectServer != null ? currentlyHeldObjectServer.name : "null") + ")");
                return;
            }
            Transform parent = parentObjectTo.TryGet(out NetworkObject parentObject) ? parentObject.transform : null;
            item.transform.SetParent(parent, true);
            item.transform.localPosition = placePositionOffset;
            Release(item);
        }

        private void Release(GrabbableObject item)
        {
            item.isHeld = false;
            item.playerHeldBy = null;
            currentlyHeldObjectServer = null;
            if (currentlyHeldObject == item) currentlyHeldObject = null;
        }

        // Leaves the player's body where it died, pushed by bodyVelocity.
        public void SpawnDeadBody(int deathCause, Vector3 bodyVelocity)
        {
            GameObject prefab = StartOfRound.Instance.playerRagdolls[deathCause];
            GameObject body = Object.Instantiate(prefab, transform.position, transform.rotation);
            deadBody = body.GetComponent<DeadBodyInfo>();
            foreach (Rigidbody part in body.GetComponentsInChildren<Rigidbody>())
            {
                part.velocity = bodyVelocity;
                part.angularVelocity = Vector3.zero;
            }
        }
    }
}
