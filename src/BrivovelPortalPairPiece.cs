/*
 * A placed stone that pairs with one other stone and teleports players between them. Each instance
 * keeps its id, partner id, name and pending player id in its networked ZDO. It also registers
 * itself in a static dictionary keyed by that id, which is how a partner is found. Pairing takes
 * two steps: Shift-use on the first stone records the player in PortalPendingLinkManager and in
 * the stone's ZDO, then Shift-use on a second stone within range links both stones to each other.
 * Update reads the ZDO every frame to switch the connected, unconnected and pending visuals, and
 * hovering a linked stone refreshes a short-lived beam between the pair.
 */
using UnityEngine;

namespace DrameVia
{
    public class BrivovelPortalPairPiece : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        // ZDO keys
        private const string ZdoKeyPortalId = "bpp_portal_id";
        private const string ZdoKeyLinkedPortalId = "bpp_linked_portal_id";
        private const string ZdoKeyPortalName = "bpp_portal_name";
        /// <summary>
        /// Holds the player id of whoever started pairing from this stone; 0 means no pairing is
        /// pending.
        /// </summary>
        private const string ZdoKeyPendingPlayerId = "bpp_pending_player_id";

        private ZNetView _nview;
        /// <summary>
        /// Kept from Awake so OnDestroy can ask ZDOMan whether this stone's ZDO still exists once
        /// the view is going away.
        /// </summary>
        private ZDOID _zdoId;
        private Piece _piece;
        /// <summary>
        /// The single beam instance owned by this stone, created on first use and destroyed by
        /// StopConnectionEffect.
        /// </summary>
        private GameObject _connectionEffect;
        /// <summary>
        /// Last linked and pending flags applied to the visuals, so UpdateVisualState only toggles
        /// objects when one of them changes.
        /// </summary>
        private bool _lastLinkedState;
        private bool _lastPendingState;

        [Header("Teleport")]
        public Transform m_exitPoint;

        // A simple registry for speed (prefab/localInstance-agnostic)
        private static readonly System.Collections.Generic.Dictionary<string, BrivovelPortalPairPiece> PortalRegistry
            = new System.Collections.Generic.Dictionary<string, BrivovelPortalPairPiece>();

        /// <summary>
        /// Time.time of each player's last teleport, shared by every stone, so a jump through one
        /// stone starts the cooldown checked by all of them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> LastTeleportTime
            = new System.Collections.Generic.Dictionary<long, float>();

        /// <summary>
        /// Last non-empty id read from the ZDO; returned when the ZDO is unavailable and used in
        /// OnDestroy to drop the registry entry.
        /// </summary>
        private string _cachedPortalId = string.Empty;
        private string _cachedLinkedPortalId = string.Empty;

        [Header("Link")]
        public float m_maxLinkDistance = 100f;
        /// <summary>
        /// Local offset in the stone's space for the arrival point when m_exitPoint is unset; the
        /// default puts players 1.5 m forward and 0.5 m up.
        /// </summary>
        public Vector3 m_exitOffset = new Vector3(0f, 0.5f, 1.5f);
        /// <summary>
        /// Seconds a player must wait between teleports; attempts inside that window return without
        /// any message.
        /// </summary>
        public float m_teleportCooldown = 1.5f;

        [Header("Teleport Cost")]
        public ItemDrop m_fuel = null;       // Optional. If missing, teleport is free.
        public int m_fuelConsume = 0;       // Amount consumed when toggle is enabled.
        /// <summary>
        /// When false, the fuel only has to be in the inventory; when true, m_fuelConsume of it is
        /// removed on each teleport.
        /// </summary>
        public bool m_shouldConsumeItem = false;

        [Header("Visuals")]
        public GameObject m_visualConnected;
        public GameObject m_visualUnconnected;
        /// <summary>
        /// Pending takes priority: while pending, both the connected and unconnected visuals are
        /// hidden.
        /// </summary>
        public GameObject m_visualPending;

        [Header("Connection Effect")]
        public GameObject m_connectionPrefab;
        public Vector3 m_connectionOffset = Vector3.zero;
        /// <summary>
        /// Seconds the beam stays after its last refresh; each hover restarts this timer.
        /// </summary>
        public float m_connectionEffectTimeout = 0.35f;

        [Header("Naming")]
        public int m_nameCharacterLimit = 32;

        /// <summary>
        /// Sets the stone up from its ZDO. With no ZNetView or ZDO the component disables itself,
        /// which stops Update, and the stone never enters the registry.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();

            if (_nview == null || _nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }

            _zdoId = _nview.GetZDO().m_uid;

            // Assign portal ID on first creation
            EnsurePortalId();

            // Cache what we have right now
            _cachedPortalId = ReadPortalIdFromZDO();
            _cachedLinkedPortalId = ReadLinkedPortalIdFromZDO();
            // Must follow the id read, since RegisterSelf keys the registry by GetPortalId.
            RegisterSelf();
            // Applies the visuals and seeds the last-state flags, so the first Update only touches
            // objects if the state has changed since.
            UpdateVisualStateImmediate();
        }

        /// <summary>
        /// Removes this stone's beam, pending mark and registry entry. Only when the ZDO itself is
        /// gone from ZDOMan does it also clear the partner's link.
        /// </summary>
        private void OnDestroy()
        {
            StopConnectionEffect();

            // Ids come from the cache because the ZDO may already be unavailable at this point.
            var thisId = _cachedPortalId;
            var linkedId = _cachedLinkedPortalId;

            // Does nothing if the ZDO is already gone, since SetPendingPlayerId checks for it
            // first.
            ClearPendingState();

            if (!string.IsNullOrEmpty(thisId))
            {
                PortalRegistry.Remove(thisId);
                // Asks the pending-link manager to drop entries that point at this stone's id.
                PortalPendingLinkManager.ClearByPortalId(thisId);
            }

            // A stone unloaded with its zone keeps its ZDO; only a removed one unlinks its partner.
            if (!string.IsNullOrEmpty(thisId) && !string.IsNullOrEmpty(linkedId) && ZDOMan.instance.GetZDO(_zdoId) == null)
            {
                var linked = FindPortalById(linkedId);
                // The partner is cleared only if it still points back here, so a partner already
                // relinked elsewhere keeps its new link.
                if (IsPortalUsable(linked) && linked.GetLinkedPortalId() == thisId)
                {
                    linked.ClaimOwnershipIfNeeded();
                    linked.SetLinkedPortalId(string.Empty);
                    linked.UpdateCachedLinkedPortalId();
                    linked.UpdateVisualStateImmediate();
                    linked.StopConnectionEffect();
                }
            }
        }

        /// <summary>
        /// Polls the ZDO every frame so that links changed by other clients show up in the visuals.
        /// </summary>
        private void Update()
        {
            UpdateCachedLinkedPortalId();
            UpdateVisualState();
        }

        /// <summary>
        /// Cancels a player's pairing: it clears the pending mark on the stone they started from,
        /// then removes the manager entry, and shows a message only if an entry existed.
        /// </summary>
        public static void ClearPendingForPlayer(Player player, bool showMessage)
        {
            if (player == null)
            {
                return;
            }

            long id = player.GetPlayerID();

            if (PortalPendingLinkManager.TryGet(id, out var portalId))
            {
                ClearPendingStateByPortalId(portalId);
            }

            if (!PortalPendingLinkManager.Has(id))
            {
                return;
            }

            PortalPendingLinkManager.Clear(id);

            if (showMessage)
            {
                player.Message(MessageHud.MessageType.Center, "$tag_pending_connection");
            }
        }

        // ----- Hover / Interact -----

        public string GetHoverName()
        {
            // A custom name set through rename wins; otherwise the localized piece name is used,
            // or "Portal" when there is no Piece.
            string text = GetText();
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
            

            return _piece != null ? Localization.instance.Localize(_piece.m_name) : "Portal";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Builds one of three prompts: unlinked, linked but with the partner not usable in the
        /// registry, or a working link. A partner whose zone unloaded was removed from the registry
        /// in its OnDestroy, so it reads as missing here.
        /// </summary>
        public string GetHoverText()
        {
            string text = GetHoverName();
            if (m_fuel != null)
            {
                text += " Cost: " + GetFuelCostText();
            }

            // ---------------- STATE 1: NOT LINKED ----------------
            if (!HasLinkedPortal())
            {
                text += "\n[$tag_unlinked_portal]";
                text += "\n[<color=green><b>Shift+$KEY_Use</b></color>] $tag_link_portal";
                text += "\n[<color=red><b>Ctrl+$KEY_Use</b></color>] $tag_cancel_portal";
                text += "\n[<color=yellow><b>Alt+$KEY_Use</b></color>] $tag_rename_portal";
                return Localization.instance.Localize(text);
            }

            var linked = FindPortalById(GetLinkedPortalId());

            // ---------------- STATE 3: TARGET MISSING ----------------
            if (!IsPortalUsable(linked))
            {
                text += "\n[$tag_missingtarget_portal]";
                text += "\n[<color=yellow><b>Shift+$KEY_Use</b></color>] $tag_relink_portal";
                text += "\n[<color=red><b>Ctrl+$KEY_Use</b></color>] $tag_disconnect_portal";
                text += "\n[<color=yellow><b>Alt+$KEY_Use</b></color>] $tag_rename_portal";
                return Localization.instance.Localize(text);
            }

            // ---------------- STATE 2: LINKED (WORKING) ----------------

            // Start / refresh connection effect
            PokeConnectionEffect();
            // Hovering refreshes the beam from both ends; each stone stops its own beam after its
            // own timeout once the hovering ends.
            linked.PokeConnectionEffect();

            // Distance is rounded to whole metres for display, e.g. 47.6 m shows as 48, while the
            // maximum is shown unrounded.
            int distance = Mathf.RoundToInt(Vector3.Distance(transform.position, linked.transform.position));
            float maxLinkDistance = Launch.GetMaxLinkDistance(m_maxLinkDistance);

            text += $"\n[<color=green><b>$KEY_Use</b></color>] $tag_target_portal: {linked.GetHoverName()}" + $"\n$tag_distance_portal: {distance}/{maxLinkDistance}m";

            text += "\n[<color=yellow><b>Shift+$KEY_Use</b></color>] $tag_relink_portal";
            text += "\n[<color=red><b>Ctrl+$KEY_Use</b></color>] $tag_disconnect_portal";
            text += "\n[<color=blue><b>Alt+$KEY_Use</b></color>] $tag_rename_portal";

            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// Rejects held use and non-players, then drops a stale pairing and blocks use while
        /// another player is pairing from this stone. It then dispatches on modifier keys, checking
        /// Alt before Ctrl and Ctrl before Shift, so Ctrl+Shift acts as Ctrl.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            Player player = user as Player;
            if (player == null)
            {
                return false;
            }

            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return false;
            }

            // Clears this player's pairing before anything reads it if its start stone is no
            // longer usable in the registry.
            ValidatePendingLink(player.GetPlayerID(), player);

            // Blocks every action, teleport included, while someone else has a pending pairing
            // started from this stone.
            if (IsPendingForOtherPlayer(player.GetPlayerID()))
            {
                player.Message(MessageHud.MessageType.Center, "$tag_pending_connection");
                return true;
            }

            // Alt = rename
            if (IsAltHeld())
            {
                // The prompt later calls SetText with the name that was entered.
                TextInput.instance.RequestText(this, "Portal name", m_nameCharacterLimit);
                return true;
            }

            // Ctrl = disconnect
            if (IsCtrlHeld())
            {
                HandleCtrl(player);
                return true;
            }

            // Shift-only = pairing
            if (IsShiftHeld())
            {
                HandleShift(player);
                return true;
            }

            // Normal = teleport
            HandleTeleport(player);
            return true;
        }

        /// <summary>
        /// Items can't be used on the stone; returning false leaves the item use unhandled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // Rename support
        public string GetText()
        {
            // Returns an empty string when the network view is invalid, which GetHoverName treats
            // as unnamed.
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return string.Empty;
            }

            return _nview.GetZDO().GetString(ZdoKeyPortalName, string.Empty);
        }

        public void SetText(string text)
        {
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return;
            }

            // Ownership is claimed before the ZDO write.
            ClaimOwnershipIfNeeded();
            // A null is stored as empty, which clears the custom name.
            _nview.GetZDO().Set(ZdoKeyPortalName, text ?? string.Empty);
        }

        // ----- Actions -----

        private void HandleShift(Player player)
        {
            // Shift-use runs the pairing steps. With nothing pending it starts pairing here, on
            // the same stone it cancels, and on another stone it links if the first stone is still
            // usable and within range.
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return;
            }

            long id = player.GetPlayerID();
            string myId = GetPortalId();

            // Without an id the stone can't be referenced by a partner, so pairing doesn't start.
            if (string.IsNullOrEmpty(myId))
            {
                return;
            }

            // Start pairing or cancel
            if (!PortalPendingLinkManager.TryGet(id, out var pendingId))
            {
                if (IsPendingForOtherPlayer(id))
                {
                    player.Message(MessageHud.MessageType.Center, "$tag_pending_connection");
                    return;
                }

                PortalPendingLinkManager.Set(id, myId);
                // The stone is also marked in its ZDO, so other players see the pending visual and
                // are blocked.
                SetPendingPlayerId(id);
                player.Message(MessageHud.MessageType.Center, "$tag_link_started");
                return;
            }

            // If already pending on this portal → cancel
            if (pendingId == myId)
            {
                ClearPendingState();
                PortalPendingLinkManager.Clear(id);
                player.Message(MessageHud.MessageType.Center, "$tag_link_canceled");
                return;
            }

            if (IsPendingForOtherPlayer(id))
            {
                player.Message(MessageHud.MessageType.Center, "$tag_pending_connection");
                return;
            }

            var pending = FindPortalById(pendingId);

            // Pending piece no longer exists → safe cleanup
            if (!IsPortalUsable(pending))
            {
                PortalPendingLinkManager.Clear(id);
                ClearPendingStateByPortalId(pendingId);
                player.Message(MessageHud.MessageType.Center, "$tag_pending_cleared");
                return;
            }

            // Distance check
            float dist = Vector3.Distance(pending.transform.position, transform.position);
            float maxLinkDistance = Launch.GetMaxLinkDistance(m_maxLinkDistance);
            // If the adjusted maximum is 100 m, stones 120 m apart are refused; the pending
            // pairing stays, so the player can try another stone.
            if (dist > maxLinkDistance)
            {
                player.Message(MessageHud.MessageType.Center, "$tag_tofar");
                return;
            }

            // Clears pending on both stones and sets each stone's partner to the other, replacing
            // any link either stone had before.
            LinkPortals(pending, this);
            pending.ClearPendingState();

            PortalPendingLinkManager.Clear(id);
            player.Message(MessageHud.MessageType.Center, "$tag_linked");
        }

        private void HandleCtrl(Player player)
        {
            // Ctrl-use first cancels the player's pairing, wherever it was started; only when no
            // pairing exists does it unlink this stone and its partner.
            long id = player.GetPlayerID();

            // If a pairing is pending → cancel
            if (PortalPendingLinkManager.TryGet(id, out var pendingId))
            {
                // Always allow canceling pending from hovered portal
                ClearPendingStateByPortalId(pendingId);
                PortalPendingLinkManager.Clear(id);

                player.Message(MessageHud.MessageType.Center, "$tag_canceled");
                return;
            }

            // Otherwise → unlink from paired portal
            if (!HasLinkedPortal())
            {
                return;
            }

            UnlinkPortal(this);
            player.Message(MessageHud.MessageType.Center, "$tag_disconnected");
        }

        private void HandleTeleport(Player player)
        {
            // The checks run in order: link, cooldown, cost, then partner lookup. Cost is consumed
            // only after the partner is found, so a failed jump costs nothing.
            if (!HasLinkedPortal())
            {
                player.Message(MessageHud.MessageType.Center, "$tag_not_linked");
                return;
            }

            long id = player.GetPlayerID();
            // Example: with a 1.5 s cooldown and the last jump at 10.0, a use at 11.2 is ignored
            // and a use at 11.6 goes through.
            if (LastTeleportTime.TryGetValue(id, out float lastT))
            {
                if (Time.time - lastT < m_teleportCooldown)
                {
                    return;
                }
            }

            if (!CanPayTeleportCost(player))
            {
                player.Message(MessageHud.MessageType.Center, GetMissingCostText());
                return;
            }

            var other = FindPortalById(GetLinkedPortalId());
            // The partner isn't in the registry, so UnlinkPortal can only clear the link on this
            // stone.
            if (!IsPortalUsable(other))
            {
                UnlinkPortal(this);
                player.Message(MessageHud.MessageType.Center, "$tag_linkedportal_missing");
                return;
            }

            ConsumeTeleportCost(player);

            Vector3 pos;
            Quaternion rot;
            other.GetExitPosition(out pos, out rot);

            // The cooldown stamp is recorded before the teleport call.
            LastTeleportTime[id] = Time.time;
            player.TeleportTo(pos, rot, false);
        }

        private bool CanPayTeleportCost(Player player)
        {
            // Free when there is no fuel item or the amount is not positive. Otherwise it counts
            // items by shared name, e.g. m_fuelConsume 3 needs at least 3 in the inventory,
            // whether or not they are consumed.
            if (player == null)
            {
                return false;
            }

            if (m_fuel == null || m_fuelConsume <= 0)
            {
                return true;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            return inventory.CountItems(m_fuel.m_itemData.m_shared.m_name) >= m_fuelConsume;
        }

        private void ConsumeTeleportCost(Player player)
        {
            // Without m_shouldConsumeItem the cost is only a check in CanPayTeleportCost and
            // nothing is removed.
            if (!m_shouldConsumeItem)
            {
                return;
            }

            if (player == null || m_fuel == null || m_fuelConsume <= 0)
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            inventory.RemoveItem(m_fuel.m_itemData.m_shared.m_name, m_fuelConsume);
        }

        private string GetFuelCostText()
        {
            // The text shape depends on the mode: consuming gives "Name x3", requiring 1 held
            // gives the name plus $tag_required, and requiring 3 held gives "Name x3" plus
            // $tag_required.
            if (m_fuel == null || m_fuelConsume <= 0)
            {
                return "";
            }

            // Falls back to the raw item name token when Localization isn't available.
            string name = Localization.instance != null
                ? Localization.instance.Localize(m_fuel.m_itemData.m_shared.m_name)
                : m_fuel.m_itemData.m_shared.m_name;

            if (m_shouldConsumeItem)
            {
                return $"{name} x{m_fuelConsume}";
            }

            if (m_fuelConsume <= 1)
            {
                return $"{name}$tag_required";
            }

            return $"{name} x{m_fuelConsume}$tag_required";
        }

        private string GetMissingCostText()
        {
            // Covers the same three cases as GetFuelCostText, worded as the message shown when
            // CanPayTeleportCost fails.
            if (m_fuel == null || m_fuelConsume <= 0)
            {
                return string.Empty;
            }

            string name = Localization.instance != null
                ? Localization.instance.Localize(m_fuel.m_itemData.m_shared.m_name)
                : m_fuel.m_itemData.m_shared.m_name;

            if (m_shouldConsumeItem)
            {
                return $"Need {name} x{m_fuelConsume}";
            }

            if (m_fuelConsume <= 1)
            {
                return $"Need {name} in inventory";
            }

            return $"Need {name} x{m_fuelConsume} in inventory";
        }

        // ----- Helpers -----

        private void GetExitPosition(out Vector3 pos, out Quaternion rot)
        {
            // Called on the destination stone, so the player arrives at that stone's exit point
            // and faces along its rotation.
            if (m_exitPoint != null)
            {
                pos = m_exitPoint.position;
                rot = m_exitPoint.rotation;
            }
            else
            {
                pos = transform.TransformPoint(m_exitOffset);
                rot = transform.rotation;
            }
        }

        private void EnsurePortalId()
        {
            // Gives a new stone a GUID id in "N" format (32 hex digits, no dashes) once. A stone
            // loaded with an id already in its ZDO keeps it, so links survive reloads.
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            ClaimOwnershipIfNeeded();

            string current = ReadPortalIdFromZDO();
            if (string.IsNullOrEmpty(current))
            {
                _nview.GetZDO().Set(ZdoKeyPortalId, System.Guid.NewGuid().ToString("N"));
            }
        }

        private void RegisterSelf()
        {
            string myId = GetPortalId();
            if (!string.IsNullOrEmpty(myId))
            {
                // Indexer assignment means a later instance with the same id replaces the earlier
                // one.
                PortalRegistry[myId] = this;
            }
        }

        private void ClaimOwnershipIfNeeded()
        {
            // Claims the ZDO for this client before writes; skipped when the view isn't valid.
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
        }

        // Raw portal id read + cache (prevents empty id problems)
        public string GetPortalId()
        {
            // Empty reads never overwrite the cache, so an id once seen stays available.
            string fresh = ReadPortalIdFromZDO();
            if (!string.IsNullOrEmpty(fresh))
            {
                _cachedPortalId = fresh;
            }
            return _cachedPortalId;
        }

        public string GetLinkedPortalId()
        {
            // Unlike GetPortalId, an empty read does replace the cache, so an unlink is seen at
            // once.
            string freshLinked = ReadLinkedPortalIdFromZDO();
            _cachedLinkedPortalId = freshLinked ?? string.Empty;
            return _cachedLinkedPortalId;
        }

        private void SetLinkedPortalId(string id)
        {
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            // Writes without claiming ownership; every caller claims it first.
            _nview.GetZDO().Set(ZdoKeyLinkedPortalId, id ?? string.Empty);
            _cachedLinkedPortalId = id ?? string.Empty;
        }

        private long GetPendingPlayerId()
        {
            if (_nview == null || _nview.GetZDO() == null)
            {
                return 0;
            }

            // 0 means no pending pairing, the same value ClearPendingState writes.
            return _nview.GetZDO().GetLong(ZdoKeyPendingPlayerId, 0);
        }

        private void SetPendingPlayerId(long playerId)
        {
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            ClaimOwnershipIfNeeded();
            _nview.GetZDO().Set(ZdoKeyPendingPlayerId, playerId);
            // Visuals refresh at once on the client making the change; other clients pick it up
            // through Update.
            UpdateVisualStateImmediate();
        }

        private void ClearPendingState()
        {
            SetPendingPlayerId(0);
        }

        /// <summary>
        /// Static helper for when only the id is known; does nothing if that stone isn't in the
        /// registry or isn't usable.
        /// </summary>
        private static void ClearPendingStateByPortalId(string portalId)
        {
            var portal = FindPortalById(portalId);
            if (IsPortalUsable(portal))
            {
                portal.ClearPendingState();
            }
        }

        private bool IsPending()
        {
            return GetPendingPlayerId() != 0;
        }

        /// <summary>
        /// A player's own pending mark doesn't block them, e.g. a pending id of 42 blocks player 7
        /// but not player 42.
        /// </summary>
        private bool IsPendingForOtherPlayer(long playerId)
        {
            long pendingPlayerId = GetPendingPlayerId();
            return pendingPlayerId != 0 && pendingPlayerId != playerId;
        }

        public bool HasLinkedPortal()
        {
            // Reads the ZDO on every call, so it reflects the latest networked value.
            return !string.IsNullOrEmpty(GetLinkedPortalId());
        }

        private void UpdateVisualState()
        {
            bool linked = HasLinkedPortal();
            bool pending = IsPending();

            // Skips the SetActive calls when neither flag has changed since the last apply.
            if (linked == _lastLinkedState && pending == _lastPendingState)
            {
                return;
            }

            UpdateVisualStateImmediate();
        }
        /// <summary>
        /// Sets the three visual objects from the current state: pending shows only the pending
        /// visual, linked and not pending shows connected, and neither shows unconnected.
        /// </summary>
        private void UpdateVisualStateImmediate()
        {
            bool linked = HasLinkedPortal();
            bool pending = IsPending();

            _lastLinkedState = linked;
            _lastPendingState = pending;

            if (m_visualPending != null)
            {
                m_visualPending.SetActive(pending);
            }

            if (m_visualConnected != null)
            {
                m_visualConnected.SetActive(linked && !pending);
            }

            if (m_visualUnconnected != null)
            {
                m_visualUnconnected.SetActive(!linked && !pending);
            }
        }

        /// <summary>
        /// Links two stones to each other after claiming ownership of both; stops if either stone
        /// is unusable or lacks an id.
        /// </summary>
        public static void LinkPortals(BrivovelPortalPairPiece a, BrivovelPortalPairPiece b)
        {


            if (!IsPortalUsable(a) || !IsPortalUsable(b))
            {
                return;
            }

            a.ClaimOwnershipIfNeeded();
            b.ClaimOwnershipIfNeeded();

            string aId = a.GetPortalId();
            string bId = b.GetPortalId();

            if (string.IsNullOrEmpty(aId) || string.IsNullOrEmpty(bId))
            {
                return;
            }

            // Clearing pending before setting the link leaves both stones in the connected visual.
            a.ClearPendingState();
            b.ClearPendingState();

            a.SetLinkedPortalId(bId);
            b.SetLinkedPortalId(aId);

            a.UpdateVisualStateImmediate();
            b.UpdateVisualStateImmediate();
        }

        /// <summary>
        /// Clears the link on the given stone and, if its current partner is found in the registry,
        /// on that partner too.
        /// </summary>
        public static void UnlinkPortal(BrivovelPortalPairPiece p)
        {
            if (!IsPortalUsable(p))
            {
                return;
            }

            // The partner is looked up before the link is cleared, because the lookup reads this
            // stone's linked id.
            var linked = FindPortalById(p.GetLinkedPortalId());

            p.ClaimOwnershipIfNeeded();
            p.SetLinkedPortalId(string.Empty);
            p.UpdateVisualStateImmediate();
            p.StopConnectionEffect();

            if (IsPortalUsable(linked))
            {
                linked.ClaimOwnershipIfNeeded();
                linked.SetLinkedPortalId(string.Empty);
                linked.UpdateVisualStateImmediate();
                linked.StopConnectionEffect();
            }
        }

        /// <summary>
        /// Looks only in the registry, so a stone that isn't loaded on this client, or was never
        /// registered, returns null.
        /// </summary>
        public static BrivovelPortalPairPiece FindPortalById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            BrivovelPortalPairPiece portal;
            PortalRegistry.TryGetValue(id, out portal);
            return portal;
        }

        /// <summary>
        /// p != null uses Unity's overloaded comparison, so a destroyed stone still left in the
        /// registry counts as unusable.
        /// </summary>
        private static bool IsPortalUsable(BrivovelPortalPairPiece p)
        {
            return p != null
                && p._nview != null
                && p._nview.IsValid()
                && p._nview.GetZDO() != null;
        }

        /// <summary>
        /// Draws the beam from this stone's connection point to its partner's.
        /// </summary>
        private void PokeConnectionEffect()
        {
            if (!HasLinkedPortal())
            {
                return;
            }

            var linked = FindPortalById(GetLinkedPortalId());
            if (!IsPortalUsable(linked))
            {
                return;
            }

            StartConnectionEffect(linked.GetConnectionPoint());
        }

        private void StartConnectionEffect(Vector3 target)
        {
            if (m_connectionPrefab == null)
            {
                return;
            }

            Vector3 start = GetConnectionPoint();
            Vector3 delta = target - start;
            // Stones under 1 cm apart get no beam, which avoids LookRotation on a zero vector.
            if (delta.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            if (_connectionEffect == null)
            {
                // Created once and reused on every refresh.
                _connectionEffect = Instantiate(m_connectionPrefab);
            }

            _connectionEffect.transform.position = start;
            _connectionEffect.transform.rotation = Quaternion.LookRotation(delta.normalized);

            // The z scale stretches the effect to the distance, e.g. stones 40 m apart give a
            // scale of (1, 1, 40).
            _connectionEffect.transform.localScale = new Vector3(1f, 1f, delta.magnitude);

            // Restarting the timer keeps the beam alive while hovered; it disappears
            // m_connectionEffectTimeout seconds after the last hover.
            CancelInvoke(nameof(StopConnectionEffect));
            Invoke(nameof(StopConnectionEffect), m_connectionEffectTimeout);
        }

        private void StopConnectionEffect()
        {
            if (_connectionEffect != null)
            {
                Destroy(_connectionEffect);
                _connectionEffect = null;
            }
        }

        private Vector3 GetConnectionPoint()
        {
            // m_connectionOffset is in local space, so it follows the stone's rotation.
            return transform.TransformPoint(m_connectionOffset);
        }

        private string ReadPortalIdFromZDO()
        {
            // Returns the cached value rather than empty when the ZDO is unavailable, so late
            // callers such as OnDestroy still see the last known id.
            if (_nview == null || _nview.GetZDO() == null)
            {
                return _cachedPortalId;
            }

            return _nview.GetZDO().GetString(ZdoKeyPortalId, string.Empty);
        }

        private string ReadLinkedPortalIdFromZDO()
        {
            if (_nview == null || _nview.GetZDO() == null)
            {
                return _cachedLinkedPortalId;
            }

            return _nview.GetZDO().GetString(ZdoKeyLinkedPortalId, string.Empty);
        }

        private void UpdateCachedLinkedPortalId()
        {
            _cachedLinkedPortalId = ReadLinkedPortalIdFromZDO();
        }

        private static bool IsShiftHeld()
        {
            // Keys are read at the moment of Interact, so the modifier must be held while pressing
            // use.
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsCtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Drops a player's pairing when its start stone is no longer usable, removing the manager
        /// entry and telling the player.
        /// </summary>
        public static void ValidatePendingLink(long id, Player player)
        {
            if (!PortalPendingLinkManager.TryGet(id, out var pendingId))
            {
                return;
            }

            var pending = FindPortalById(pendingId);
            if (IsPortalUsable(pending))
            {
                return;
            }

            PortalPendingLinkManager.Clear(id);
            ClearPendingStateByPortalId(pendingId);

            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, "$tag_pending_connection");
            }
        }
    }
}
