using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace KarmaLocking
{
    /// <summary>
    /// The small padlock drawn into a karma display, pinned to its bottom right corner a little
    /// over the edge. Shared by the rule book choices and the karma icons.
    /// </summary>
    internal abstract class LockBadgeBase : MonoBehaviour
    {
        /// <summary>
        /// x 0.56 to 1.04 and y -0.04 to 0.44 give a box 48% of the parent on each side, reaching
        /// 4% past the right and bottom edges.
        /// </summary>
        private static readonly Vector2 AnchorMin = new Vector2(0.56f, -0.04f);

        private static readonly Vector2 AnchorMax = new Vector2(1.04f, 0.44f);

        private GameObject badge;

        protected abstract Transform BadgeParent { get; }

        protected void LateUpdate()
        {
            bool shouldShow;
            // A check that throws hides the badge for that frame instead of stopping the update.
            // It is logged at debug level.
            try
            {
                shouldShow = ShouldShow();
            }
            catch (Exception ex)
            {
                KarmaLockingPlugin.Log.LogDebug($"Lock badge check failed: {ex.Message}");
                shouldShow = false;
            }

            // The badge is created on first show. If creation returns null (no parent or no
            // sprite), it is tried again next frame.
            if (shouldShow && !badge)
            {
                badge = CreateBadge(BadgeParent);
            }
            if (badge && badge.activeSelf != shouldShow)
            {
                badge.SetActive(shouldShow);
            }

            // Runs every frame, whether or not the badge shows.
            OnLateUpdate();
        }

        protected virtual void OnLateUpdate()
        {
        }

        /// <summary>
        /// The badge is a separate child object, so it is removed together with this component.
        /// </summary>
        protected void OnDestroy()
        {
            if (badge)
            {
                UnityEngine.Object.Destroy(badge);
            }
        }

        protected abstract bool ShouldShow();

        private static GameObject CreateBadge(Transform parent)
        {
            if (!parent || !LockSprite.Sprite)
            {
                return null;
            }
            // Same layer as the parent so it renders with the parent.
            GameObject go = new GameObject("KarmaLockBadge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            RectTransform rect = (RectTransform)go.transform;
            // With worldPositionStays false, the anchors apply relative to the parent.
            rect.SetParent(parent, false);
            rect.anchorMin = AnchorMin;
            rect.anchorMax = AnchorMax;
            rect.pivot = new Vector2(1f, 0f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // Drawn after its siblings, so it is on top.
            rect.SetAsLastSibling();

            // Keeps layout groups of the parent from moving the badge.
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            Image image = go.GetComponent<Image>();
            image.sprite = LockSprite.Sprite;
            image.preserveAspect = true;
            // Clicks pass through the padlock to the button below it.
            image.raycastTarget = false;
            return go;
        }
    }

    /// <summary>
    /// Put on every rule choice that shows a karma level. <see cref="Source" /> is set by the display
    /// that set the choice up; while it is null the live lock state is used.
    /// </summary>
    internal sealed class RuleChoiceLockBadge : LockBadgeBase
    {
        private const string clickHint = "<style=cSub>Click the selected level again to lock Karma at it. Click once more to unlock.</style>";

        private RuleChoiceController controller;

        /// <summary>The level this controller is showing.</summary>
        internal RuleChoiceDef Choice { get; set; }

        /// <summary>Whether a choice shows as locked in the display that set it up. Null uses the live state.</summary>
        internal Func<RuleChoiceDef, bool> Source { get; set; }

        /// <summary>Whether the tooltip tells how to lock and unlock.</summary>
        internal bool ShowClickHint { get; set; }

        internal static RuleChoiceLockBadge For(RuleChoiceController controller)
        {
            RuleChoiceLockBadge badge = controller.GetComponent<RuleChoiceLockBadge>();
            if (!badge)
            {
                badge = controller.gameObject.AddComponent<RuleChoiceLockBadge>();
                badge.controller = controller;
            }
            return badge;
        }

        /// <summary>
        /// Prefers the image, then the async image, then the controller itself.
        /// </summary>
        protected override Transform BadgeParent => controller.image ? controller.image.transform : controller.asyncImage ? controller.asyncImage.transform : controller.transform;

        protected override bool ShouldShow()
        {
            if (!KarmaLock.IsKarmaLevelChoice(Choice))
            {
                return false;
            }
            if (Source == null)
            {
                return IsLockedHere(Choice);
            }
            return Source(Choice);
        }

        private static bool IsLockedHere(RuleChoiceDef choice)
        {
            // In the lobby the badge follows the current rule book. Elsewhere it follows the run
            // lock.
            if (PreGameController.instance)
            {
                RuleBook ruleBook = PreGameController.instance.readOnlyRuleBook;
                return KarmaLock.IsLobbyLockActive(ruleBook) && ruleBook.GetRuleChoice(KarmaLock.KarmaRuleDef) == choice;
            }
            return KarmaLock.IsRunLocked && KarmaLock.LevelOf(choice) == KarmaLock.RunLevel;
        }

        protected override void OnLateUpdate()
        {
            if (!ShowClickHint || !KarmaLock.CanLock || !KarmaLock.IsKarmaLevelChoice(Choice))
            {
                return;
            }
            HGButton button = controller.hgButton;
            // The hint goes only on buttons that already show non-empty hover text.
            if (!button || !button.updateTextOnHover || string.IsNullOrEmpty(button.hoverToken))
            {
                return;
            }
            // The suffix check keeps the hint from being appended again each frame.
            if (!button.hoverToken.EndsWith(clickHint, StringComparison.Ordinal))
            {
                button.hoverToken += "\n\n" + clickHint;
            }
        }
    }

    /// <summary>
    /// Put on every karma icon. Shows while the run is locked, unless an override fixes it.
    /// </summary>
    internal sealed class KarmaIconLockBadge : LockBadgeBase
    {
        private KarmaIcon icon;

        /// <summary>
        /// Null follows the live run lock.
        /// </summary>
        private bool? lockedOverride;

        internal static KarmaIconLockBadge For(KarmaIcon icon)
        {
            KarmaIconLockBadge badge = icon.GetComponent<KarmaIconLockBadge>();
            if (!badge)
            {
                badge = icon.gameObject.AddComponent<KarmaIconLockBadge>();
                badge.icon = icon;
            }
            return badge;
        }

        internal void SetLockedOverride(bool locked)
        {
            lockedOverride = locked;
        }

        protected override Transform BadgeParent => icon.image ? icon.image.transform : icon.transform;

        protected override bool ShouldShow()
        {
            return lockedOverride ?? KarmaLock.IsRunLocked;
        }
    }
}
