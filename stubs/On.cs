// Stand-in for the game's generated hook assembly (the On.* events), not that assembly: each event
// holds the hooks of one game method, and the method runs through them. The newest hook runs
// first and its orig calls the next one; the last orig is the method's own body.
using System;
using GameInfo = RoR2.RemoteGameBrowser.RemoteGameInfo;

namespace On
{
    internal static class HookChain
    {
        /// <summary>Wraps the body in each hook, the oldest innermost.</summary>
        internal static TOrig Build<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> bind) where THook : Delegate
        {
            foreach (THook hook in hooks?.GetInvocationList() ?? new Delegate[0])
            {
                body = bind(hook, body);
            }
            return body;
        }
    }
}

namespace On.RoR2
{
    public static class KarmaManager
    {
        public delegate void orig_ModifyKarma(global::RoR2.KarmaManager self, int amount);

        public delegate void hook_ModifyKarma(orig_ModifyKarma orig, global::RoR2.KarmaManager self, int amount);

        public static event hook_ModifyKarma ModifyKarma;

        internal static void CallModifyKarma(global::RoR2.KarmaManager self, int amount, orig_ModifyKarma body)
        {
            HookChain.Build(ModifyKarma, body, (hook, next) => (s, a) => hook(next, s, a))(self, amount);
        }
    }

    public static class RemoteGameDetailsPanelController
    {
        public delegate void orig_SetGameInfoInternal(global::RoR2.RemoteGameDetailsPanelController self, ref GameInfo newGameInfo);

        public delegate void hook_SetGameInfoInternal(orig_SetGameInfoInternal orig, global::RoR2.RemoteGameDetailsPanelController self, ref GameInfo newGameInfo);

        public static event hook_SetGameInfoInternal SetGameInfoInternal;

        internal static void CallSetGameInfoInternal(global::RoR2.RemoteGameDetailsPanelController self, ref GameInfo newGameInfo, orig_SetGameInfoInternal body)
        {
            HookChain.Build(SetGameInfoInternal, body, (hook, next) => (global::RoR2.RemoteGameDetailsPanelController s, ref GameInfo info) => hook(next, s, ref info))(self, ref newGameInfo);
        }
    }
}

namespace On.RoR2.UI
{
    public static class RuleChoiceController
    {
        public delegate void orig_OnClick(global::RoR2.UI.RuleChoiceController self);

        public delegate void hook_OnClick(orig_OnClick orig, global::RoR2.UI.RuleChoiceController self);

        public delegate void orig_SetChoice(global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef newChoiceDef);

        public delegate void hook_SetChoice(orig_SetChoice orig, global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef newChoiceDef);

        public static event hook_OnClick OnClick;

        public static event hook_SetChoice SetChoice;

        internal static void CallOnClick(global::RoR2.UI.RuleChoiceController self, orig_OnClick body)
        {
            HookChain.Build(OnClick, body, (hook, next) => s => hook(next, s))(self);
        }

        internal static void CallSetChoice(global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef newChoiceDef, orig_SetChoice body)
        {
            HookChain.Build(SetChoice, body, (hook, next) => (s, c) => hook(next, s, c))(self, newChoiceDef);
        }
    }

    public static class RuleCategoryController
    {
        public delegate void orig_SetRandomVotes(global::RoR2.UI.RuleCategoryController self);

        public delegate void hook_SetRandomVotes(orig_SetRandomVotes orig, global::RoR2.UI.RuleCategoryController self);

        public delegate void orig_SetupGridVoteDisplay(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);

        public delegate void hook_SetupGridVoteDisplay(orig_SetupGridVoteDisplay orig, global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);

        public delegate void orig_SetupGridVoteDisplayPopout(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);

        public delegate void hook_SetupGridVoteDisplayPopout(orig_SetupGridVoteDisplayPopout orig, global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);

        public static event hook_SetRandomVotes SetRandomVotes;

        public static event hook_SetupGridVoteDisplay SetupGridVoteDisplay;

        public static event hook_SetupGridVoteDisplayPopout SetupGridVoteDisplayPopout;

        internal static void CallSetRandomVotes(global::RoR2.UI.RuleCategoryController self, orig_SetRandomVotes body)
        {
            HookChain.Build(SetRandomVotes, body, (hook, next) => s => hook(next, s))(self);
        }

        internal static void CallSetupGridVoteDisplay(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook, orig_SetupGridVoteDisplay body)
        {
            HookChain.Build(SetupGridVoteDisplay, body, (hook, next) => (s, c, a, r) => hook(next, s, c, a, r))(self, categoryDef, availability, ruleBook);
        }

        internal static void CallSetupGridVoteDisplayPopout(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook, orig_SetupGridVoteDisplayPopout body)
        {
            HookChain.Build(SetupGridVoteDisplayPopout, body, (hook, next) => (s, c, a, r) => hook(next, s, c, a, r))(self, categoryDef, availability, ruleBook);
        }
    }

    public static class KarmaIcon
    {
        public delegate void orig_OnEnable(global::RoR2.UI.KarmaIcon self);

        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.UI.KarmaIcon self);

        public static event hook_OnEnable OnEnable;

        internal static void CallOnEnable(global::RoR2.UI.KarmaIcon self, orig_OnEnable body)
        {
            HookChain.Build(OnEnable, body, (hook, next) => s => hook(next, s))(self);
        }
    }

    public static class GameEndReportPanelController
    {
        public delegate void orig_SetDisplayData(global::RoR2.UI.GameEndReportPanelController self, global::RoR2.UI.GameEndReportPanelController.DisplayData newDisplayData);

        public delegate void hook_SetDisplayData(orig_SetDisplayData orig, global::RoR2.UI.GameEndReportPanelController self, global::RoR2.UI.GameEndReportPanelController.DisplayData newDisplayData);

        public static event hook_SetDisplayData SetDisplayData;

        internal static void CallSetDisplayData(global::RoR2.UI.GameEndReportPanelController self, global::RoR2.UI.GameEndReportPanelController.DisplayData newDisplayData, orig_SetDisplayData body)
        {
            HookChain.Build(SetDisplayData, body, (hook, next) => (s, d) => hook(next, s, d))(self, newDisplayData);
        }
    }
}
