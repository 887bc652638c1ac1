using RoR2;
using RoR2.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

namespace KarmaLocking
{
    /// <summary>
    /// Knows the karma rule and keeps the lock status that is synced from the host.
    ///
    /// The host owns the state and decides. Clients either mirror it or ask the host to make a
    /// change. A client only learns proper values after it has heard from a host running this mod:
    /// before that it reports "-1" for everything, so it shows no lock and never tries to lock anything.
    /// </summary>
    internal static class KarmaLock
    {
        /// <summary>
        /// Name of the rule whose choices carry the karma level.
        /// </summary>
        internal const string KarmaRuleName = "Karma.InitialLevel";

        /// <summary>
        /// Levels are never negative, so every "is locked" check below tests for a value of 0 or
        /// more.
        /// </summary>
        internal const int Unlocked = -1;

        /// <summary>
        /// Host side of the state. It is read only while this machine is the server.
        /// </summary>
        private static int hostLobbyLevel = Unlocked;
        private static int hostRunLevel = Unlocked;

        /// <summary>
        /// Last values received from the host. They are read only while HostHasMod is set.
        /// </summary>
        private static int receivedLobbyLevel = Unlocked;
        private static int receivedRunLevel = Unlocked;

        private static RuleDef karmaRuleDef;

        /// <summary>The host of the lobby this client is in has the mod, so a lock is shared.</summary>
        internal static bool HostHasMod { get; private set; }

        /// <summary>
        /// The cache is filled only by a non-null result, so a lookup made before the rule catalog
        /// is ready is tried again on the next read.
        /// </summary>
        internal static RuleDef KarmaRuleDef => karmaRuleDef ?? (karmaRuleDef = RuleCatalog.FindRuleDef(KarmaRuleName));

        /// <summary>This machine can lock Karma here: it is the host, or the host has the mod.</summary>
        internal static bool CanLock => NetworkServer.active || HostHasMod;

        /// <summary>
        /// The level the lobby is locked at, or -1 when the lobby karma is not locked.
        /// On a client this is -1 until the host has sent its state.
        /// </summary>
        internal static int LobbyLevel
        {
            get
            {
                if (NetworkServer.active)
                {
                    return hostLobbyLevel;
                }
                return HostHasMod ? receivedLobbyLevel : Unlocked;
            }
        }

        /// <summary>
        /// The level Karma is locked at in the current run, or -1 for normal karma.
        /// On a client this is -1 until the host has sent its state.
        /// </summary>
        internal static int RunLevel
        {
            get
            {
                if (NetworkServer.active)
                {
                    return hostRunLevel;
                }
                return HostHasMod ? receivedRunLevel : Unlocked;
            }
        }

        /// <summary>
        /// The run lock also needs a live Run, so a run level that outlasts its run object counts
        /// as unlocked.
        /// </summary>
        internal static bool IsRunLocked => RunLevel >= 0 && Run.instance;

        internal static int LevelOf(RuleChoiceDef choiceDef)
        {
            // A karma choice whose extraData is not a boxed int counts as a karma choice but has
            // no level (-1).
            if (choiceDef != null && choiceDef.ruleDef != null && choiceDef.ruleDef == KarmaRuleDef &&
                choiceDef.extraData is int karma)
            {
                return karma;
            }
            return Unlocked;
        }

        internal static bool IsKarmaChoice(RuleChoiceDef choiceDef)
        {
            return choiceDef != null && choiceDef.ruleDef != null && choiceDef.ruleDef == KarmaRuleDef;
        }

        internal static bool IsKarmaLevelChoice(RuleChoiceDef choiceDef)
        {
            return LevelOf(choiceDef) >= 0;
        }

        internal static bool IsLobbyLockActive(RuleBook ruleBook)
        {
            int lobbyLevel = LobbyLevel;
            // The lock counts only while the rule book's current karma choice is the locked level.
            // If the vote moves away, the lock shows as inactive before any unlock arrives.
            return lobbyLevel >= 0 && ruleBook != null && KarmaRuleDef != null && LevelOf(ruleBook.GetRuleChoice(KarmaRuleDef)) == lobbyLevel;
        }

        /// <summary>
        /// Sets or clears the lobby lock. Host only, and only in the lobby.
        /// </summary>
        internal static bool SetLobbyLevelServer(int level)
        {
            if (!NetworkServer.active)
            {
                return false;
            }
            if (!PreGameController.instance)
            {
                KarmaLockingPlugin.Log.LogInfo("Karma can only be locked or unlocked in the lobby.");
                return false;
            }
            // Any value outside min..max, including -1 from an unlock request, clears the lock.
            if (level < KarmaManager.minKarma || level > KarmaManager.maxKarma)
            {
                level = Unlocked;
            }
            // State is broadcast only on a real change. A repeated request still returns true but
            // sends nothing.
            if (hostLobbyLevel != level)
            {
                hostLobbyLevel = level;
                KarmaLockingPlugin.Log.LogInfo(level >= 0 ? $"Karma locked at level {level}." : "Karma unlocked.");
                LockNetwork.BroadcastState();
            }
            return true;
        }

        internal static void OnRunStartServer(Run run)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            int startingKarma = run.ruleBook.startingKarma;
            // The run is locked only if it starts at the locked lobby level. For example, a lobby
            // locked at 3 and a run starting at 5 runs unlocked.
            hostRunLevel = hostLobbyLevel >= 0 && startingKarma == hostLobbyLevel ? hostLobbyLevel : Unlocked;
            KarmaLockingPlugin.Log.LogInfo(hostRunLevel >= 0
                ? $"Run started with Karma locked at {hostRunLevel}."
                : $"Run started with Karma unlocked (starting level {startingKarma}, lobby lock {hostLobbyLevel}).");
            // State is broadcast even when unchanged, so clients learn the run level at every run
            // start.
            LockNetwork.BroadcastState();
        }

        internal static void OnRunDestroyServer()
        {
            if (NetworkServer.active && hostRunLevel != Unlocked)
            {
                hostRunLevel = Unlocked;
                LockNetwork.BroadcastState();
            }
        }

        internal static void GetHostState(out int lobbyLevel, out int runLevel)
        {
            lobbyLevel = hostLobbyLevel;
            runLevel = hostRunLevel;
        }

        /// <summary>
        /// Any state message proves the host has the mod. Values are stored without a range check.
        /// </summary>
        internal static void ReceiveState(int lobbyLevel, int runLevel)
        {
            if (!HostHasMod)
            {
                KarmaLockingPlugin.Log.LogInfo("Host has KarmaLocking; Karma can be locked.");
            }
            HostHasMod = true;
            receivedLobbyLevel = lobbyLevel;
            receivedRunLevel = runLevel;
        }

        /// <summary>
        /// After this, every getter reports Unlocked until the next state message arrives.
        /// </summary>
        internal static void ResetClientState()
        {
            HostHasMod = false;
            receivedLobbyLevel = Unlocked;
            receivedRunLevel = Unlocked;
        }

        /// <summary>Sets the lobby lock on the host, or asks the host to set it.</summary>
        internal static void RequestLobbyLevel(NetworkUser sender, int level)
        {
            // The host applies the change at once. A client needs a host with the mod and a
            // sender, otherwise the request is dropped without notice.
            if (NetworkServer.active)
            {
                SetLobbyLevelServer(level);
            }
            else if (HostHasMod && sender)
            {
                LockNetwork.SendRequest(sender, level);
            }
        }

        internal static NetworkUser NetworkUserForCurrentEventSystem()
        {
            return (EventSystem.current as MPEventSystem)?.localUser?.currentNetworkUser;
        }
    }
}
