// Stand-in for the game's own types (namespaces RoR2 and RoR2.Networking), not the game: the karma
// rule and its choices, the lobby with its votes, a run with its karma, network users, the
// console and the network manager's events. Only what the plug-in, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class RuleDef
    {
        public readonly string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();

        public RuleDef(string globalName)
        {
            this.globalName = globalName;
        }
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string tokenName;
        public object extraData;
    }

    public class RuleCategoryDef
    {
        public readonly List<RuleDef> children = new List<RuleDef>();
    }

    public class RuleChoiceMask
    {
    }

    public static class RuleCatalog
    {
        /// <summary>The karma rule, in a category of its own: one choice a level, its level boxed in extraData.</summary>
        public static readonly RuleCategoryDef karmaCategory = new RuleCategoryDef();

        internal static RuleDef karmaRule => karmaCategory.children[0];

        static RuleCatalog()
        {
            RuleDef karma = new RuleDef("Karma.InitialLevel");
            for (int level = KarmaManager.minKarma; level <= KarmaManager.maxKarma; level++)
            {
                karma.choices.Add(new RuleChoiceDef { ruleDef = karma, tokenName = "Karma " + level, extraData = level });
            }
            karmaCategory.children.Add(karma);
        }

        public static RuleDef FindRuleDef(string ruleDefGlobalName)
        {
            return karmaCategory.children.FirstOrDefault(rule => rule.globalName == ruleDefGlobalName);
        }
    }

    public class RuleBook
    {
        private readonly Dictionary<RuleDef, RuleChoiceDef> choices = new Dictionary<RuleDef, RuleChoiceDef>();

        /// <summary>The level of the karma choice.</summary>
        public int startingKarma => (int)GetRuleChoice(RuleCatalog.karmaRule).extraData;

        /// <summary>The choice set for the rule, else its first choice.</summary>
        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef)
        {
            return choices.TryGetValue(ruleDef, out RuleChoiceDef choice) ? choice : ruleDef.choices[0];
        }

        public void SetChoice(RuleChoiceDef choice)
        {
            choices[choice.ruleDef] = choice;
        }

        internal RuleBook Copy()
        {
            RuleBook copy = new RuleBook();
            foreach (RuleChoiceDef choice in choices.Values)
            {
                copy.SetChoice(choice);
            }
            return copy;
        }
    }

    public class PreGameController : MonoBehaviour
    {
        /// <summary>For each rule the latest vote cast on it; the lobby keeps it across runs.</summary>
        private static readonly RuleBook lobbyRules = new RuleBook();

        public static PreGameController instance { get; private set; }

        public RuleBook readOnlyRuleBook => lobbyRules;

        /// <summary>Takes the vote into the rule book and sets up the rule-book displays again.</summary>
        internal static void RecordVote(RuleChoiceDef choice)
        {
            lobbyRules.SetChoice(choice);
            foreach (RuleCategoryController display in FindObjectsOfType<RuleCategoryController>())
            {
                display.OnRuleBookChanged();
            }
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            instance = null;
        }
    }

    /// <summary>A user's votes in the lobby, kept on the user's object.</summary>
    public class PreGameRuleVoteController : MonoBehaviour
    {
        private readonly Dictionary<RuleDef, RuleChoiceDef> votes = new Dictionary<RuleDef, RuleChoiceDef>();

        public static PreGameRuleVoteController FindForUser(NetworkUser networkUser)
        {
            return networkUser ? networkUser.GetComponent<PreGameRuleVoteController>() : null;
        }

        public bool IsChoiceVoted(RuleChoiceDef choice)
        {
            return votes.TryGetValue(choice.ruleDef, out RuleChoiceDef voted) && voted == choice;
        }

        internal void Vote(RuleChoiceDef choice)
        {
            votes[choice.ruleDef] = choice;
            Debug.Log($"{GetComponent<NetworkUser>().userName} votes {choice.tokenName}.");
            PreGameController.RecordVote(choice);
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;

        public static event Action<Run> onRunDestroyGlobal;

        public RuleBook ruleBook { get; private set; }

        /// <summary>Starts a run with a copy of the lobby's rules and its karma.</summary>
        internal static Run Begin(RuleBook lobbyRules)
        {
            Run run = new GameObject("Run").AddComponent<Run>();
            run.ruleBook = lobbyRules.Copy();
            run.gameObject.AddComponent<KarmaManager>();
            onRunStartGlobal?.Invoke(run);
            return run;
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public class KarmaManager : MonoBehaviour
    {
        public const int minKarma = 0;
        public const int maxKarma = 8;

        private int karma;

        public static KarmaManager instance { get; private set; }

        public int GetEffectiveKarma()
        {
            return karma;
        }

        public void ModifyKarma(int amount)
        {
            On.RoR2.KarmaManager.CallModifyKarma(this, amount, (self, change) => self.karma = Math.Max(minKarma, Math.Min(maxKarma, self.karma + change)));
        }

        private void Awake()
        {
            instance = this;
            karma = Run.instance.ruleBook.startingKarma;
        }

        private void OnDestroy()
        {
            instance = null;
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        public static event Action<NetworkUser> onPostNetworkUserStart;

        public string userName;

        /// <summary>The host's connection to this user's client; none for the host's own user.</summary>
        public NetworkConnection connectionToClient { get; internal set; }

        /// <summary>Each end's own user is its local player.</summary>
        public bool isLocalPlayer => (connectionToClient == null) == NetworkServer.active;

        internal void Start()
        {
            onPostNetworkUserStart?.Invoke(this);
        }
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser { get; internal set; }
    }

    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message)
        {
        }
    }

    public struct ConCommandArgs
    {
        public NetworkUser sender;
        public List<string> userArgs;

        public void CheckArgumentCount(int count)
        {
            if (userArgs.Count < count)
            {
                throw new ConCommandException($"{count} argument(s) required, {userArgs.Count} given.");
            }
        }

        public int GetArgInt(int index)
        {
            if (!int.TryParse(userArgs[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                throw new ConCommandException($"Argument {index} (\"{userArgs[index]}\") is not a whole number.");
            }
            return value;
        }
    }

    public class Console
    {
        public static Console instance { get; } = new Console();

        /// <summary>
        /// Runs the [ConCommand] named by the line's first word with the rest as its arguments.
        /// A command flagged ExecuteOnServer and typed on the connected client runs on the host.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit)
        {
            string[] words = cmd.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            MethodInfo command = Game.FindHandler<ConCommandAttribute>(attribute => attribute.commandName == words[0]);
            if (command == null)
            {
                Debug.Log($"Unknown command \"{words[0]}\".");
                return;
            }
            ConCommandArgs args = new ConCommandArgs { sender = sender, userArgs = words.Skip(1).ToList() };
            bool onHost = (command.GetCustomAttribute<ConCommandAttribute>().flags & ConVarFlags.ExecuteOnServer) != 0 && NetworkClient.active;
            Game.OnEnd(onHost || NetworkServer.active, () =>
            {
                try
                {
                    Game.Invoke(command, null, args);
                }
                catch (ConCommandException ex)
                {
                    Debug.Log(ex.Message);
                }
            });
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class NetworkMessageHandlerAttribute : Attribute
    {
        public short msgType;
        public bool client;
    }

    public struct QosChannelIndex
    {
        public static readonly QosChannelIndex defaultReliable = new QosChannelIndex { intVal = 0 };

        public int intVal;
    }

    public static class RemoteGameBrowser
    {
        public struct RemoteGameInfo
        {
            /// <summary>The other lobby's choice for each of its rules.</summary>
            public RuleChoiceDef[] ruleChoices;
        }
    }

    /// <summary>The lobby browser's panel that shows another lobby's details.</summary>
    public class RemoteGameDetailsPanelController : MonoBehaviour
    {
        public void SetGameInfoInternal(ref RemoteGameBrowser.RemoteGameInfo newGameInfo)
        {
            On.RoR2.RemoteGameDetailsPanelController.CallSetGameInfoInternal(this, ref newGameInfo, ShowRules);
        }

        private static void ShowRules(RemoteGameDetailsPanelController self, ref RemoteGameBrowser.RemoteGameInfo newGameInfo)
        {
            foreach (RuleChoiceDef choice in newGameInfo.ruleChoices)
            {
                RuleChoiceController.Create(self.transform, choice.ruleDef.globalName, false).SetChoice(choice);
            }
        }
    }
}

namespace RoR2.Networking
{
    /// <summary>Raises its events as StandIn.Game starts the host and the client connects or leaves.</summary>
    public class NetworkManagerSystem
    {
        public static event Action<NetworkClient> onStartClientGlobal;

        public static event Action onStopClientGlobal;

        public static event Action onStartServerGlobal;

        public static event Action onStopServerGlobal;

        public static event Action<NetworkConnection> onServerDisconnectGlobal;

        internal static void StartServer()
        {
            onStartServerGlobal?.Invoke();
        }

        internal static void StartClient(NetworkClient client)
        {
            onStartClientGlobal?.Invoke(client);
        }

        internal static void StopClient()
        {
            onStopClientGlobal?.Invoke();
        }

        internal static void ServerDisconnect(NetworkConnection conn)
        {
            onServerDisconnectGlobal?.Invoke(conn);
        }
    }
}
