/*
 * Holds reflection helpers and a set of Harmony patch classes that keep player-dependent code in
 * runtime-loaded items and network code from running while a joining client has no local player
 * yet. Each Apply looks up its target by type name and returns false without patching when the
 * shape is not as expected; otherwise it caches what its prefix needs in static fields. The item
 * prefixes return true once a player is present, and otherwise run a reduced step and return false
 * to skip the original. The network-variable fix instead keeps early messages in per-session
 * tables, applies them when a variable is created, and sweeps the leftovers after a quiet period.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Objets du jeu : pendant l'arrivée d'un joueur, le joueur local n'existe pas encore ; on saute
    // la partie propre au joueur en appelant directement la mise à jour héritée de l'objet.
    internal static class ObjetsUtil
    {
        /// <summary>
        /// There are two checks because the patches test different singletons: the SCP-323 and
        /// floppy reader fixes use StartOfRound, and the soccer ball fix uses GameNetworkManager.
        /// </summary>
        internal static bool HasSorLocalPlayer()
        {
            var sor = StartOfRound.Instance;
            return sor != null && sor.localPlayerController != null;
        }

        internal static bool HasGnmLocalPlayer()
        {
            var gnm = GameNetworkManager.Instance;
            return gnm != null && gnm.localPlayerController != null;
        }

        // Appel direct (non virtuel) de la méthode donnée sur l'instance
        internal static Action<GrabbableObject> DirectCall(MethodInfo m)
        {
            // Returns null for a null or static method, for a method with parameters, or for one
            // not declared on a GrabbableObject type, so callers must handle a null delegate.
            if (m == null || m.IsStatic || m.GetParameters().Length != 0 ||
                m.DeclaringType == null || !typeof(GrabbableObject).IsAssignableFrom(m.DeclaringType))
                return null;
            // The dynamic method is owned by the declaring type and created with skipVisibility
            // true, so the emitted call can reach private or protected members of that type.
            var dyn = new DynamicMethod("Quareria_" + m.DeclaringType.Name + "_" + m.Name,
                typeof(void), new[] { typeof(GrabbableObject) }, m.DeclaringType, true);
            var il = dyn.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // The cast is emitted only for subclasses; an argument of the wrong runtime type then
            // throws InvalidCastException when the delegate is invoked.
            if (m.DeclaringType != typeof(GrabbableObject))
                il.Emit(OpCodes.Castclass, m.DeclaringType);
            // A plain call rather than callvirt runs exactly this method body, even when the
            // instance's class overrides it.
            il.Emit(OpCodes.Call, m);
            // Any return value is popped so the stack is empty at ret, which matches the void
            // delegate signature.
            if (m.ReturnType != typeof(void)) il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            return (Action<GrabbableObject>)dyn.CreateDelegate(typeof(Action<GrabbableObject>));
        }

        internal static MethodInfo BaseMethod(Type t, string name)
        {
            // Starts at the base type, not at t itself, and walks upward. DeclaredOnly makes each
            // step see only that class's own parameterless method, so the nearest ancestor's
            // version wins. Example: for A : B : C with LateUpdate declared on B and C,
            // BaseMethod(A, "LateUpdate") returns B's method.
            for (Type b = t == null ? null : t.BaseType; b != null; b = b.BaseType)
            {
                var m = b.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            // Null when t is null or no ancestor declares the method.
            return null;
        }
    }

    /// <summary>
    /// While StartOfRound has no local player, this fix replaces the item's Update with a direct
    /// call to the item's own BaseUpdate method.
    /// </summary>
    internal static class Scp323JoinFix
    {
        private static Action<GrabbableObject> _baseUpdate;
        private static bool _logged, _loggedError;

        internal static bool Apply(Harmony h)
        {
            var type = TypeIndex.Find("HeavyItemSCPs.SCP.SCP323.SCP323Behavior");
            var upd = type == null ? null : AccessTools.Method(type, "Update", Type.EmptyTypes);
            // Update must be declared by the type itself, so the patch never lands on an inherited
            // Update shared with other items.
            if (upd == null || upd.DeclaringType != type) return false;
            // If BaseUpdate is absent or unsuitable, DirectCall returns null; the prefix then
            // still skips Update but runs nothing in its place.
            _baseUpdate = ObjetsUtil.DirectCall(AccessTools.DeclaredMethod(type, "BaseUpdate", Type.EmptyTypes));
            h.Patch(upd, prefix: new HarmonyMethod(typeof(Scp323JoinFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(GrabbableObject __instance)
        {
            if (ObjetsUtil.HasSorLocalPlayer()) return true;
            // The try covers only the base call. An exception there is logged once and swallowed,
            // so the prefix still returns false.
            if (_baseUpdate != null && __instance != null) try
            {
                _baseUpdate(__instance);
            }
            catch (Exception e)
            {
                if (!_loggedError)
                {
                    _loggedError = true;
                    Plugin.Log.LogWarning("HeavyItemSCPs : SCP-323, mise à jour de l'objet " +
                        "impossible pendant l'arrivée (" + e.Message + ").");
                }
            }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("HeavyItemSCPs : SCP-323 attend que le joueur soit relié à son " +
                    "personnage (arrivée en cours). Message affiché une seule fois.");
            }
            return false;
        }
    }

    // Diversity, lecteur de disquettes : pendant l'arrivée, on saute Update et on garde le rendu
    // du modèle actif.
    internal static class FloppyReaderJoinFix
    {
        /// <summary>
        /// Stays null when the field is missing or is not a Renderer; the prefix then only skips
        /// Update.
        /// </summary>
        private static FieldInfo _mesh;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            var type = TypeIndex.Find("DiversityRemastered.Misc.FloppyReader");
            var upd = type == null ? null : AccessTools.Method(type, "Update", Type.EmptyTypes);
            if (upd == null || upd.DeclaringType != type) return false;
            _mesh = AccessTools.Field(type, "mesh");
            if (_mesh != null && !typeof(Renderer).IsAssignableFrom(_mesh.FieldType)) _mesh = null;
            h.Patch(upd, prefix: new HarmonyMethod(typeof(FloppyReaderJoinFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Takes object because the patched type is known only at runtime.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            if (ObjetsUtil.HasSorLocalPlayer()) return true;
            try
            {
                // Re-enables the renderer on every skipped frame so the model stays visible;
                // reflection errors are ignored.
                var r = _mesh != null ? _mesh.GetValue(__instance) as Renderer : null;
                if (r != null && !r.enabled) r.enabled = true;
            }
            catch (Exception) { }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Diversity : le lecteur de disquettes attend que le joueur soit relié à " +
                    "son personnage (arrivée en cours). Message affiché une seule fois.");
            }
            return false;
        }
    }

    /// <summary>
    /// Skips the plushie's own LateUpdate until the local player and its gameplay camera both
    /// exist, and runs the nearest ancestor's LateUpdate in its place.
    /// </summary>
    internal static class MistressPlushieJoinFix
    {
        private static Action<GrabbableObject> _baseLateUpdate;
        private static bool _logged, _loggedError;

        internal static bool Apply(Harmony h)
        {
            var type = TypeIndex.Find("CodeRebirth.src.Content.Items.MistressPlushie");
            var lu = type == null ? null : AccessTools.Method(type, "LateUpdate", Type.EmptyTypes);
            if (lu == null || lu.DeclaringType != type) return false;
            // Unlike the SCP-323 fix, a missing base method stops patching here, so the prefix can
            // call the delegate without a null check.
            _baseLateUpdate = ObjetsUtil.DirectCall(ObjetsUtil.BaseMethod(type, "LateUpdate"));
            if (_baseLateUpdate == null) return false;
            h.Patch(lu, prefix: new HarmonyMethod(typeof(MistressPlushieJoinFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(GrabbableObject __instance)
        {
            var gnm = GameNetworkManager.Instance;
            var player = gnm != null ? gnm.localPlayerController : null;
            // The camera is checked too, so a player object that has no gameplay camera yet still
            // counts as not ready.
            if (player != null && player.gameplayCamera != null) return true;
            try
            {
                if (__instance != null) _baseLateUpdate(__instance);
            }
            catch (Exception e)
            {
                if (!_loggedError)
                {
                    _loggedError = true;
                    Plugin.Log.LogWarning("CodeRebirth : peluche Mistress, mise à jour de l'objet " +
                        "impossible pendant l'arrivée (" + e.Message + ").");
                }
            }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("CodeRebirth : la peluche Mistress attend que le joueur soit relié à " +
                    "son personnage (arrivée en cours). Message affiché une seule fois.");
            }
            return false;
        }
    }

    // Ballon de foot : pendant l'arrivée, les frappes sont ignorées chez le client (le serveur
    // traite toujours le message).
    internal static class SoccerBallJoinFix
    {
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            // Both methods are matched by exact parameter types; if either one is missing, neither
            // is patched.
            var begin = AccessTools.Method(typeof(SoccerBallProp), "BeginKickBall",
                new[] { typeof(Vector3), typeof(bool) });
            var rpc = AccessTools.Method(typeof(SoccerBallProp), "KickBallClientRpc",
                new[] { typeof(Vector3), typeof(int), typeof(bool), typeof(bool) });
            if (begin == null || rpc == null) return false;
            h.Patch(begin, prefix: new HarmonyMethod(typeof(SoccerBallJoinFix), nameof(BeginPrefix)));
            h.Patch(rpc, prefix: new HarmonyMethod(typeof(SoccerBallJoinFix), nameof(ClientRpcPrefix)));
            return true;
        }

        private static bool BeginPrefix()
        {
            // A kick started locally is dropped while GameNetworkManager has no local player.
            if (ObjetsUtil.HasGnmLocalPlayer()) return true;
            LogOnce();
            return false;
        }

        private static bool ClientRpcPrefix(Unity.Netcode.NetworkBehaviour __instance)
        {
            // The RPC always runs on the server and on a null instance; only a non-server instance
            // without a local player skips it.
            if (ObjetsUtil.HasGnmLocalPlayer() || __instance == null || __instance.IsServer) return true;
            LogOnce();
            return false;
        }

        private static void LogOnce()
        {
            // Both prefixes share this flag, so at most one message is written for the whole run.
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo("Ballon de foot : frappe ignorée pendant l'arrivée du joueur (pas encore " +
                "relié à son personnage). Message affiché une seule fois.");
        }
    }

    // LethalNetworkAPI : les messages d'arrivée visant une variable pas encore créée chez ce joueur
    // sont gardés et appliqués à sa création ; une fois la synchro d'arrivée terminée, les variables
    // restées non connectées sont initialisées.
    internal static class LethalNetworkApiFix
    {
        /// <summary>
        /// Resolved once in Apply; only these members are kept, not the handler type itself.
        /// </summary>
        private static System.Type _baseType;
        private static System.Reflection.PropertyInfo _variablesProp, _instanceProp, _identifier, _ownerClients,
            _writePerms;
        private static System.Reflection.MethodInfo _updateConnection;
        /// <summary>
        /// Cached after the first non-null read and not reset by Track.
        /// </summary>
        private static System.Collections.IDictionary _variables;

        /// <summary>
        /// Caches, for each variable type, its bool _isConnected field, or null when that field is
        /// missing or not a bool; the sweep treats null as not connected.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Type, System.Reflection.FieldInfo>
            ConnectedFields =
                new System.Collections.Generic.Dictionary<System.Type, System.Reflection.FieldInfo>();
        /// <summary>
        /// Reused argument array for UpdateConnectionStatus(true).
        /// </summary>
        private static readonly object[] TrueArg = { true };
        /// <summary>
        /// Identifiers whose Initialize message came with client id 0 before the variable existed.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> PendingInit =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Owner lists from early ownership messages, keyed by identifier; a later message for the
        /// same id replaces the earlier one.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ulong[]> PendingOwners =
            new System.Collections.Generic.Dictionary<string, ulong[]>();

        /// <summary>
        /// Compared with the enum argument of HandleMessage as int values.
        /// </summary>
        private const int OwnershipUpdate = 36, Initialize = 68, UpdateClientList = 128;
        /// <summary>
        /// The last handler instance seen. A different instance is treated as a new session, and
        /// Track then resets the per-session state.
        /// </summary>
        private static object _handler;
        private static float _sessionStart;
        private static float _lastJoinMessage;
        /// <summary>
        /// _sawClientList records a client-list message with client id 0, and the sweep waits for
        /// it; _joinSyncDone stops both the sweep and further waiting.
        /// </summary>
        private static bool _sawClientList, _joinSyncDone;
        /// <summary>
        /// Run-wide counters that Track does not reset.
        /// </summary>
        private static int _unknown, _created;
        private static bool _loggedUnknown, _loggedCreated, _loggedError;
        /// <summary>
        /// Both the session start and the last join message with client id 0 must be at least this
        /// many seconds old before the sweep runs.
        /// </summary>
        private const float JoinQuietSeconds = 2f;
        internal static bool Apply(Harmony h)
        {
            var handlerType = TypeIndex.Find("LethalNetworkAPI.Internal.UnnamedMessageHandler");
            _baseType = TypeIndex.Find("LethalNetworkAPI.Internal.LNetworkVariableBase");
            if (handlerType == null || _baseType == null) return false;
            var handle = AccessTools.Method(handlerType, "HandleMessage");
            var add = AccessTools.Method(handlerType, "add_VariableCheck", new[] { typeof(Action) });
            var sweep = AccessTools.Method(handlerType, "CheckVariablesForChanges", Type.EmptyTypes);
            _variablesProp = AccessTools.Property(handlerType, "LNetworkVariables");
            _instanceProp = AccessTools.Property(handlerType, "Instance");
            _identifier = AccessTools.Property(_baseType, "Identifier");
            _ownerClients = AccessTools.Property(_baseType, "OwnerClients");
            _writePerms = AccessTools.Property(_baseType, "WritePerms");
            _updateConnection = AccessTools.Method(_baseType, "UpdateConnectionStatus", new[] { typeof(bool) });
            if (handle == null || add == null || sweep == null || _variablesProp == null ||
                _identifier == null || _ownerClients == null || _writePerms == null || _updateConnection == null)
                return false;
            var p = handle.GetParameters();
            // HandleMessage must have five parameters: a ulong, a string, an int-backed enum, an
            // object and one more. The prefix binds the first four by position as __0 to __3 and
            // declares the enum as int.
            if (p.Length != 5 || p[0].ParameterType != typeof(ulong) || p[1].ParameterType != typeof(string) ||
                !p[2].ParameterType.IsEnum || Enum.GetUnderlyingType(p[2].ParameterType) != typeof(int) ||
                p[3].ParameterType != typeof(object))
                return false;
            h.Patch(handle, prefix: new HarmonyMethod(typeof(LethalNetworkApiFix), nameof(HandlePrefix)));
            // A postfix on the event adder sees each newly subscribed delegate; OnVariableCreated
            // takes that delegate's Target as the new variable.
            h.Patch(add, postfix: new HarmonyMethod(typeof(LethalNetworkApiFix), nameof(OnVariableCreated)));
            // Runs after each change check and serves as the per-tick hook for the quiet-period
            // sweep.
            h.Patch(sweep, postfix: new HarmonyMethod(typeof(LethalNetworkApiFix), nameof(TickPostfix)));
            return true;
        }

        private static System.Collections.IDictionary Variables()
        {
            // Read from a static property; if the cast fails, the field stays null and the read is
            // retried on the next call.
            if (_variables == null) _variables = _variablesProp.GetValue(null, null) as System.Collections.IDictionary;
            return _variables;
        }
        private static void Track(object handler)
        {
            // The same handler means the same session, so only a change clears the timers, the
            // flags and both pending tables.
            if (handler == _handler) return;
            _handler = handler;
            _sessionStart = UnityEngine.Time.realtimeSinceStartup;
            _lastJoinMessage = 0f;
            _sawClientList = false;
            _joinSyncDone = false;
            PendingInit.Clear();
            PendingOwners.Clear();
            _loggedUnknown = false;
            _loggedCreated = false;
        }
        private static bool HandlePrefix(object __instance, ulong __0, string __1, int __2, object __3)
        {
            // Any failure in this prefix falls back to running the original handler.
            try
            {
                Track(__instance);
                // Client-list messages always reach the original; one with client id 0 marks that
                // join data has started.
                if (__2 == UpdateClientList)
                {
                    if (__0 == 0) _sawClientList = true;
                    return true;
                }
                if (__2 != OwnershipUpdate && __2 != Initialize) return true;
                // Each join message with client id 0 restarts the quiet period that the sweep
                // waits for.
                if (__0 == 0) _lastJoinMessage = UnityEngine.Time.realtimeSinceStartup;
                var variables = Variables();
                // Messages for known variables or with a null id go to the original handler.
                if (variables == null || __1 == null || variables.Contains(__1)) return true;
                if (__0 == 0)
                {
                    // Only messages with client id 0 are stored; for other ids the message for an
                    // unknown variable is just dropped. A payload that is not a ulong[] is stored
                    // as null.
                    if (__2 == Initialize) PendingInit.Add(__1);
                    else PendingOwners[__1] = __3 as ulong[];
                }
                _unknown++;
                if (!_loggedUnknown)
                {
                    _loggedUnknown = true;
                    Plugin.Log.LogInfo("LethalNetworkAPI : l'hôte a envoyé l'état de « " + __1 +
                        " », pas encore créée chez ce joueur ; gardé pour sa création au lieu de " +
                        "l'erreur KeyNotFound (" + _unknown + " depuis le lancement).");
                }
                // Returning false skips the original handler for this unknown identifier.
                return false;
            }
            catch (Exception) { return true; }
        }

        private static void OnVariableCreated(System.Action __0)
        {
            try
            {
                // The subscribed delegate's Target is taken as the variable; the type check
                // ignores static or unrelated delegates.
                object variable = __0 != null ? __0.Target : null;
                if (variable == null || !_baseType.IsInstanceOfType(variable)) return;
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return;
                object handler = _instanceProp != null ? _instanceProp.GetValue(null, null) : null;
                // Tracking the current handler first lets a new session clear the pending tables
                // before they are read.
                if (handler != null) Track(handler);
                // On the server, every new variable is connected at once.
                if (nm.IsServer)
                {
                    MarkConnected(variable);
                    return;
                }
                if (!nm.IsConnectedClient) return;
                string id = _identifier.GetValue(variable, null) as string;
                // Remove both tests for a pending Initialize and consumes it, so it is applied
                // only once. Example: an Initialize for id X arrives before X exists and is
                // stored; when X is created, it is found here, and X is connected and counted.
                bool initialized = id != null && PendingInit.Remove(id);
                ulong[] owners;
                if (id != null && PendingOwners.TryGetValue(id, out owners))
                {
                    PendingOwners.Remove(id);
                    var perms = _writePerms.GetValue(variable, null);
                    // Owners are written only when WritePerms prints as Owner; otherwise the
                    // stored list is discarded.
                    if (perms != null && perms.ToString() == "Owner")
                        _ownerClients.SetValue(variable, owners, null);
                }
                // Before join sync ends, a variable with no pending Initialize is left for a later
                // message or for the sweep.
                if (!initialized && !_joinSyncDone) return;
                MarkConnected(variable);
                _created++;
                if (!_loggedCreated)
                {
                    _loggedCreated = true;
                    Plugin.Log.LogInfo("LethalNetworkAPI : variable « " + id + " » créée en cours de " +
                        "partie, initialisée à sa création (comme avant la 3.4 : écritures permises, " +
                        "réactions aux changements de l'hôte). Message affiché une fois par partie.");
                }
            }
            catch (Exception e)
            {
                LogErrorOnce(e);
            }
        }

        private static void TickPostfix(object __instance)
        {
            // A new handler instance resets the session state before the done check, so every
            // session gets its own sweep.
            if (__instance != _handler) Track(__instance);
            if (_joinSyncDone) return;
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null) return;
                // The server needs no join sweep.
                if (nm.IsServer)
                {
                    _joinSyncDone = true;
                    return;
                }
                if (!nm.IsConnectedClient || !_sawClientList) return;
                float now = UnityEngine.Time.realtimeSinceStartup;
                // Example: with the session started at 100 s and the last join message at 109.5 s,
                // at now = 110 s the gap is 0.5 < 2, so it waits; at 111.5 s both gaps are at
                // least 2, and the sweep runs once.
                if (now - _lastJoinMessage < JoinQuietSeconds || now - _sessionStart < JoinQuietSeconds)
                    return;
                // Set before sweeping, so a failure during the sweep is not retried in this
                // session.
                _joinSyncDone = true;
                int swept = SweepUnconnected();
                if (swept > 0)
                    Plugin.Log.LogInfo("LethalNetworkAPI : synchro d'arrivée terminée ; " + swept +
                        " variable(s) créée(s) pendant l'arrivée, sans signal de l'hôte, initialisée(s).");
            }
            catch (Exception e)
            {
                LogErrorOnce(e);
            }
        }

        private static int SweepUnconnected()
        {
            var variables = Variables();
            if (variables == null) return 0;
            // The values are copied into a list before any variable is connected, so the loop does
            // not enumerate the dictionary while calling into the variables.
            var all = new System.Collections.Generic.List<object>(variables.Count);
            foreach (object v in variables.Values) if (v != null) all.Add(v);
            int swept = 0;
            foreach (object variable in all)
            {
                var field = ConnectedField(variable.GetType());
                // A variable without a readable bool _isConnected counts as not connected and gets
                // connected.
                bool connected = field != null && field.GetValue(variable) is bool isConnected && isConnected;
                if (!connected)
                {
                    MarkConnected(variable);
                    swept++;
                }
            }
            return swept;
        }

        private static System.Reflection.FieldInfo ConnectedField(System.Type t)
        {
            System.Reflection.FieldInfo field;
            if (!ConnectedFields.TryGetValue(t, out field))
            {
                // Looked up by name on the runtime type; the result is cached even when it is
                // null.
                field = AccessTools.Field(t, "_isConnected");
                if (field != null && field.FieldType != typeof(bool)) field = null;
                ConnectedFields[t] = field;
            }
            return field;
        }
        private static void MarkConnected(object variable)
        {
            // Invoke wraps errors in TargetInvocationException, which LogErrorOnce unwraps.
            _updateConnection.Invoke(variable, TrueArg);
        }

        private static void LogErrorOnce(Exception e)
        {
            if (_loggedError) return;
            _loggedError = true;
            // At most one warning per run, because Track never resets _loggedError.
            Exception inner = e is System.Reflection.TargetInvocationException && e.InnerException != null
                ? e.InnerException : e;
            Plugin.Log.LogWarning("LethalNetworkAPI : correctif des variables sauté une fois (" +
                inner.GetType().Name + " : " + inner.Message + "). Message affiché une seule fois.");
        }
    }
}
