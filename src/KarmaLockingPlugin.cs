using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace KarmaLocking
{
    /// <summary>
    /// Locks the karma level in the pre-game lobby.
    ///
    /// Clicking the karma level that is already voted for locks it; clicking it again, or voting
    /// for another karma choice, unlocks it. While a run started at the locked level is going on,
    /// the host ignores every change to karma. Locked levels and karma icons get a padlock.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class KarmaLockingPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elevated.KarmaLocking";
        public const string PluginName = "KarmaLocking";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> AllowClientLocking;

        private static FieldInfo ruleChoiceDefField;

        /// <summary>
        /// The LevelOf check keeps non-level choices (-1) from matching an unlocked lobby (-1).
        /// </summary>
        private static readonly Func<RuleChoiceDef, bool> LobbyButtonSource = choice => KarmaLock.LevelOf(choice) >= 0 && KarmaLock.LevelOf(choice) == KarmaLock.LobbyLevel;

        private static readonly Func<RuleChoiceDef, bool> NeverLocked = _ => false;

        // While set, every RuleChoiceController.SetChoice call made inside WithSource takes its source from this.
        private static Func<RuleChoiceDef, bool> setChoiceSource;
        /// <summary>
        /// Paired with setChoiceSource: whether controllers set up under the current source get the
        /// click hint.
        /// </summary>
        private static bool setChoiceIsVoteButton;

        public void Awake()
        {
            Log = Logger;
            AllowClientLocking = Config.Bind(
                "General",
                "AllowClientLocking",
                true,
                "Host only. Let other players who have the mod lock and unlock Karma in your lobby. If off, only the host can.");

            LockSprite.Load();
            LockNetwork.Init();

            // If this private field is missing, the lookup in OnClick yields null and every click
            // falls through to the normal vote.
            ruleChoiceDefField = typeof(RuleChoiceController).GetField("choiceDef", BindingFlags.NonPublic | BindingFlags.Instance);
            if (ruleChoiceDefField == null)
            {
                Log.LogError("RuleChoiceController.choiceDef not found; clicking to lock will not work.");
            }

            // OnDestroy must remove exactly this set of handlers.
            Run.onRunStartGlobal += KarmaLock.OnRunStartServer;
            Run.onRunDestroyGlobal += Run_onRunDestroyGlobal;
            On.RoR2.KarmaManager.ModifyKarma += KarmaManager_ModifyKarma;
            On.RoR2.UI.RuleChoiceController.OnClick += RuleChoiceController_OnClick;
            On.RoR2.UI.RuleCategoryController.SetRandomVotes += RuleCategoryController_SetRandomVotes;
            On.RoR2.UI.RuleChoiceController.SetChoice += RuleChoiceController_SetChoice;
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplay += RuleCategoryController_SetupGridVoteDisplay;
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplayPopout += RuleCategoryController_SetupGridVoteDisplayPopout;
            On.RoR2.RemoteGameDetailsPanelController.SetGameInfoInternal += RemoteGameDetailsPanelController_SetGameInfoInternal;
            On.RoR2.UI.KarmaIcon.OnEnable += KarmaIcon_OnEnable;
            On.RoR2.UI.GameEndReportPanelController.SetDisplayData += GameEndReportPanelController_SetDisplayData;
        }

        public void OnDestroy()
        {
            Run.onRunStartGlobal -= KarmaLock.OnRunStartServer;
            Run.onRunDestroyGlobal -= Run_onRunDestroyGlobal;
            On.RoR2.KarmaManager.ModifyKarma -= KarmaManager_ModifyKarma;
            On.RoR2.UI.RuleChoiceController.OnClick -= RuleChoiceController_OnClick;
            On.RoR2.UI.RuleCategoryController.SetRandomVotes -= RuleCategoryController_SetRandomVotes;
            On.RoR2.UI.RuleChoiceController.SetChoice -= RuleChoiceController_SetChoice;
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplay -= RuleCategoryController_SetupGridVoteDisplay;
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplayPopout -= RuleCategoryController_SetupGridVoteDisplayPopout;
            On.RoR2.RemoteGameDetailsPanelController.SetGameInfoInternal -= RemoteGameDetailsPanelController_SetGameInfoInternal;
            On.RoR2.UI.KarmaIcon.OnEnable -= KarmaIcon_OnEnable;
            On.RoR2.UI.GameEndReportPanelController.SetDisplayData -= GameEndReportPanelController_SetDisplayData;
        }

        private static void Run_onRunDestroyGlobal(Run run)
        {
            KarmaLock.OnRunDestroyServer();
        }

        /// <summary>
        /// While the run is locked, the host ignores every change to karma.
        /// </summary>
        private static void KarmaManager_ModifyKarma(On.RoR2.KarmaManager.orig_ModifyKarma orig, KarmaManager self, int amount)
        {
            // Only the host drops the change, and orig is skipped entirely, so no karma change
            // happens at all.
            if (NetworkServer.active && KarmaLock.IsRunLocked)
            {
                Log.LogDebug($"Karma is locked at {KarmaLock.RunLevel}; ignoring change of {amount}.");
                return;
            }
            orig(self, amount);
        }

        /// <summary>
        /// In the lobby, a click on the level that is already voted for locks or unlocks it
        /// instead of sending a normal vote for it. A client sends its request to the host, which
        /// makes the change for everyone.
        /// </summary>
        private static void RuleChoiceController_OnClick(On.RoR2.UI.RuleChoiceController.orig_OnClick orig, RuleChoiceController self)
        {
            RuleChoiceDef choiceDef = ruleChoiceDefField?.GetValue(self) as RuleChoiceDef;
            // Without the ability to lock, a karma choice or the right to vote, the click is an
            // ordinary vote.
            if (!KarmaLock.CanLock || !KarmaLock.IsKarmaChoice(choiceDef) || !self.canVote)
            {
                orig(self);
                return;
            }

            NetworkUser sender = KarmaLock.NetworkUserForCurrentEventSystem();
            PreGameRuleVoteController voteController = sender ? PreGameRuleVoteController.FindForUser(sender) : null;
            // No vote controller means nothing to compare against, so the click votes normally.
            if (!voteController)
            {
                orig(self);
                return;
            }

            // Buttons that cycle through their options never lock.
            int level = KarmaLock.LevelOf(choiceDef);
            // Toggles the lock. If level 3 is voted and the lobby is unlocked, this locks at 3;
            // the next click sends -1. No vote is sent.
            if (!self.cycleThroughOptions && level >= 0 && voteController.IsChoiceVoted(choiceDef))
            {
                KarmaLock.RequestLobbyLevel(sender, KarmaLock.LobbyLevel == level ? KarmaLock.Unlocked : level);
                return;
            }

            // The vote goes out before the unlock request. This also covers cycling buttons and
            // karma choices without a level.
            orig(self);

            // Any other karma vote ends the lock.
            if (KarmaLock.LobbyLevel >= 0)
            {
                KarmaLock.RequestLobbyLevel(sender, KarmaLock.Unlocked);
            }
        }

        /// <summary>
        /// Random votes that change this player's karma vote end the lock.
        /// </summary>
        private static void RuleCategoryController_SetRandomVotes(On.RoR2.UI.RuleCategoryController.orig_SetRandomVotes orig, RuleCategoryController self)
        {
            NetworkUser sender = KarmaLock.NetworkUserForCurrentEventSystem();
            PreGameRuleVoteController voteController = sender ? PreGameRuleVoteController.FindForUser(sender) : null;
            // Taken before orig so the vote can be compared afterwards.
            RuleChoiceDef votedBefore = VotedKarmaChoice(voteController);

            orig(self);

            // The lock ends only if this player's own karma vote changed.
            if (KarmaLock.LobbyLevel >= 0 && voteController && VotedKarmaChoice(voteController) != votedBefore)
            {
                KarmaLock.RequestLobbyLevel(sender, KarmaLock.Unlocked);
            }
        }

        /// <summary>The choice the voter has marked on the karma rule, or null while none is.</summary>
        private static RuleChoiceDef VotedKarmaChoice(PreGameRuleVoteController voteController)
        {
            if (!voteController || KarmaLock.KarmaRuleDef == null)
            {
                return null;
            }
            // Returns the first voted choice in rule order.
            foreach (RuleChoiceDef choice in KarmaLock.KarmaRuleDef.choices)
            {
                if (voteController.IsChoiceVoted(choice))
                {
                    return choice;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives every controller that shows a karma level a lock badge, and hands it the source
        /// of the display being set up, if any.
        /// </summary>
        private static void RuleChoiceController_SetChoice(On.RoR2.UI.RuleChoiceController.orig_SetChoice orig, RuleChoiceController self, RuleChoiceDef newChoiceDef)
        {
            // orig runs first so the badge is updated for the choice just set.
            orig(self, newChoiceDef);

            RuleChoiceLockBadge badge = self.GetComponent<RuleChoiceLockBadge>();
            // Badges are added only for karma level choices. A controller that already has one
            // keeps it when reused for any other choice, and its ShouldShow then returns false.
            if (!badge)
            {
                if (!KarmaLock.IsKarmaLevelChoice(newChoiceDef))
                {
                    return;
                }
                badge = RuleChoiceLockBadge.For(self);
            }
            badge.Choice = newChoiceDef;
            // Outside WithSource, the earlier source and hint are kept.
            if (setChoiceSource != null)
            {
                badge.Source = setChoiceSource;
                badge.ShowClickHint = setChoiceIsVoteButton;
            }
        }

        /// <summary>
        /// Restoring the previous values lets calls nest and undoes the change even if action
        /// throws.
        /// </summary>
        private static void WithSource(Func<RuleChoiceDef, bool> source, bool isVoteButton, Action action)
        {
            Func<RuleChoiceDef, bool> previousSource = setChoiceSource;
            bool previousClickHint = setChoiceIsVoteButton;
            setChoiceSource = source;
            setChoiceIsVoteButton = isVoteButton;
            try
            {
                action();
            }
            finally
            {
                setChoiceSource = previousSource;
                setChoiceIsVoteButton = previousClickHint;
            }
        }

        /// <summary>
        /// The rule book display marks its karma choice while the lobby lock matches it.
        /// </summary>
        private static void RuleCategoryController_SetupGridVoteDisplay(On.RoR2.UI.RuleCategoryController.orig_SetupGridVoteDisplay orig, RuleCategoryController self, RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            // The badge keeps this lambda and runs it every frame, so it follows later changes to
            // the captured rule book.
            WithSource(choice => KarmaLock.IsLobbyLockActive(ruleBook) && ruleBook.GetRuleChoice(KarmaLock.KarmaRuleDef) == choice, false, () => orig(self, categoryDef, availability, ruleBook));
        }

        /// <summary>The vote buttons mark the level the lobby is locked at and tell how to lock.</summary>
        private static void RuleCategoryController_SetupGridVoteDisplayPopout(On.RoR2.UI.RuleCategoryController.orig_SetupGridVoteDisplayPopout orig, RuleCategoryController self, RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            // Vote buttons follow the lobby lock level, not the rule book, and show the click
            // hint.
            WithSource(LobbyButtonSource, true, () => orig(self, categoryDef, availability, ruleBook));
        }

        /// <summary>
        /// The details of other lobbies never show a lock.
        /// </summary>
        private static void RemoteGameDetailsPanelController_SetGameInfoInternal(On.RoR2.RemoteGameDetailsPanelController.orig_SetGameInfoInternal orig, RemoteGameDetailsPanelController self, ref RemoteGameBrowser.RemoteGameInfo newGameInfo)
        {
            // A ref parameter cannot be captured by a lambda. It is copied in and written back so
            // changes made by orig still reach the caller.
            RemoteGameBrowser.RemoteGameInfo info = newGameInfo;
            WithSource(NeverLocked, false, () => orig(self, ref info));
            newGameInfo = info;
        }

        /// <summary>
        /// Gives every karma icon a badge that shows while the run is locked.
        /// </summary>
        private static void KarmaIcon_OnEnable(On.RoR2.UI.KarmaIcon.orig_OnEnable orig, KarmaIcon self)
        {
            // For adds the badge only once, so repeated enables reuse it.
            KarmaIconLockBadge.For(self);
            orig(self);
        }

        /// <summary>
        /// The game end screen keeps its badge fixed at whether the run was locked when the report was shown.
        /// </summary>
        private static void GameEndReportPanelController_SetDisplayData(On.RoR2.UI.GameEndReportPanelController.orig_SetDisplayData orig, GameEndReportPanelController self, GameEndReportPanelController.DisplayData newDisplayData)
        {
            orig(self, newDisplayData);
            if (self.karmaEarnedIcon)
            {
                // The value is fixed now so the badge stays right after the run ends and
                // IsRunLocked turns false.
                KarmaIconLockBadge.For(self.karmaEarnedIcon).SetLockedOverride(KarmaLock.IsRunLocked);
            }
        }
    }
}
