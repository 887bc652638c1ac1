// Stand-in for the game's user interface (namespace RoR2.UI), not the game: the event system of each
// end, rule choice buttons, the rule category's two lobby displays, the karma icon and the game-end
// report. Each object takes its parts in Awake, where the game has them set in the editor.
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public LocalUser localUser { get; internal set; }

        internal static NetworkUser currentUser => (current as MPEventSystem)?.localUser?.currentNetworkUser;
    }

    public class HGButton : MonoBehaviour
    {
        public bool updateTextOnHover;
        public string hoverToken;
    }

    public class RuleChoiceController : MonoBehaviour
    {
        private RuleChoiceDef choiceDef;

        public bool canVote;
        public bool cycleThroughOptions;
        public Image image;
        public Image asyncImage;
        public HGButton hgButton;

        /// <summary>A choice button under the parent, with an image and hover text.</summary>
        internal static RuleChoiceController Create(Transform parent, string name, bool canVote)
        {
            RuleChoiceController controller = Game.NewChild(parent, name, typeof(Image), typeof(HGButton), typeof(RuleChoiceController)).GetComponent<RuleChoiceController>();
            controller.canVote = canVote;
            return controller;
        }

        /// <summary>Votes this choice for the local user of the current event system.</summary>
        public void OnClick()
        {
            On.RoR2.UI.RuleChoiceController.CallOnClick(this, self =>
            {
                PreGameRuleVoteController voteController = PreGameRuleVoteController.FindForUser(MPEventSystem.currentUser);
                if (self.canVote && voteController)
                {
                    voteController.Vote(self.choiceDef);
                }
            });
        }

        public void SetChoice(RuleChoiceDef newChoiceDef)
        {
            On.RoR2.UI.RuleChoiceController.CallSetChoice(this, newChoiceDef, (self, choice) =>
            {
                self.choiceDef = choice;
                self.hgButton.hoverToken = choice.tokenName;
            });
        }

        private void Awake()
        {
            image = GetComponent<Image>();
            hgButton = GetComponent<HGButton>();
            hgButton.updateTextOnHover = true;
        }
    }

    /// <summary>One rule category in the lobby, shown as the rule book's choices or as vote buttons.</summary>
    public class RuleCategoryController : MonoBehaviour
    {
        private static readonly System.Random random = new System.Random();

        internal readonly List<RuleChoiceController> buttons = new List<RuleChoiceController>();
        private RuleCategoryDef category;
        private RuleChoiceMask availability;

        /// <summary>Set while this shows a rule book, which it follows.</summary>
        private RuleBook shownRuleBook;

        /// <summary>Votes a random choice on each rule of the category for the local user.</summary>
        public void SetRandomVotes()
        {
            On.RoR2.UI.RuleCategoryController.CallSetRandomVotes(this, self =>
            {
                PreGameRuleVoteController voteController = PreGameRuleVoteController.FindForUser(MPEventSystem.currentUser);
                if (!voteController)
                {
                    return;
                }
                foreach (RuleDef rule in self.category.children)
                {
                    voteController.Vote(rule.choices[random.Next(rule.choices.Count)]);
                }
            });
        }

        /// <summary>Shows the rule book's choice for each rule of the category.</summary>
        public void SetupGridVoteDisplay(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            On.RoR2.UI.RuleCategoryController.CallSetupGridVoteDisplay(this, categoryDef, availability, ruleBook, (self, category, mask, book) =>
            {
                self.shownRuleBook = book;
                self.Show(category, mask, category.children.Select(book.GetRuleChoice), false);
            });
        }

        /// <summary>Shows a vote button for every choice of the category.</summary>
        public void SetupGridVoteDisplayPopout(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            On.RoR2.UI.RuleCategoryController.CallSetupGridVoteDisplayPopout(this, categoryDef, availability, ruleBook, (self, category, mask, book) =>
            {
                self.Show(category, mask, category.children.SelectMany(rule => rule.choices), true);
            });
        }

        internal void OnRuleBookChanged()
        {
            if (shownRuleBook != null)
            {
                SetupGridVoteDisplay(category, availability, shownRuleBook);
            }
        }

        /// <summary>Sets the choices on the buttons, making the ones still missing.</summary>
        private void Show(RuleCategoryDef categoryDef, RuleChoiceMask mask, IEnumerable<RuleChoiceDef> choices, bool voteButtons)
        {
            category = categoryDef;
            availability = mask;
            int index = 0;
            foreach (RuleChoiceDef choice in choices)
            {
                if (index == buttons.Count)
                {
                    buttons.Add(RuleChoiceController.Create(transform, voteButtons ? choice.tokenName : choice.ruleDef.globalName, voteButtons));
                }
                buttons[index++].SetChoice(choice);
            }
        }
    }

    public class KarmaIcon : MonoBehaviour
    {
        public Image image;

        private void Awake()
        {
            image = GetComponent<Image>();
        }

        /// <summary>Its own body has nothing to draw here.</summary>
        private void OnEnable()
        {
            On.RoR2.UI.KarmaIcon.CallOnEnable(this, self => { });
        }
    }

    public class GameEndReportPanelController : MonoBehaviour
    {
        public class DisplayData
        {
        }

        public KarmaIcon karmaEarnedIcon;

        /// <summary>Its own body has nothing to show here: the report's karma icon is all the plug-in reads.</summary>
        public void SetDisplayData(DisplayData newDisplayData)
        {
            On.RoR2.UI.GameEndReportPanelController.CallSetDisplayData(this, newDisplayData, (self, data) => { });
        }

        private void Awake()
        {
            karmaEarnedIcon = Game.NewChild(transform, "Karma earned", typeof(Image), typeof(KarmaIcon)).GetComponent<KarmaIcon>();
        }
    }
}
