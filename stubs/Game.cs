// Stand-in for the running game and its engine loop, not part of any real API: the example and the
// tests drive the stand-in host through it. It starts the host and opens the lobby (the Karma
// category's rule-book display and vote buttons, and one other lobby's details), lets the host
// player click, vote at random, start and end runs, lets one client join and leave, and runs frames.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        private static MPEventSystem hostEvents;
        private static MPEventSystem clientEvents;
        private static GameObject lobby;
        private static RuleCategoryController voteButtons;
        private static GameObject report;

        public static NetworkUser HostUser { get; private set; }

        public static NetworkUser ClientUser { get; private set; }

        public static void StartHost()
        {
            NetworkServer.active = true;
            HostUser = NewUser("Host", null, out hostEvents);
            EventSystem.current = hostEvents;
            NetworkManagerSystem.StartServer();
            HostUser.Start();
            OpenLobby();
        }

        /// <summary>A client joins. One without the mod has nothing that listens for its user's start.</summary>
        public static void Join(bool withMod = true)
        {
            if (ClientUser)
            {
                Debug.Log("The client has joined already.");
                return;
            }
            ClientUser = NewUser("Client", new NetworkConnection(), out clientEvents);
            NetworkClient.active = true;
            AsClient(() =>
            {
                NetworkManagerSystem.StartClient(new NetworkClient());
                if (withMod)
                {
                    ClientUser.Start();
                }
            });
        }

        public static void Leave()
        {
            if (!ClientUser)
            {
                Debug.Log("No client has joined.");
                return;
            }
            AsClient(NetworkManagerSystem.StopClient);
            NetworkClient.active = false;
            ClientUser.connectionToClient.isConnected = false;
            NetworkManagerSystem.ServerDisconnect(ClientUser.connectionToClient);
            Object.Destroy(ClientUser.gameObject);
        }

        /// <summary>Runs the action on the client's end: NetworkServer.active is false and the client's event system is current.</summary>
        public static void AsClient(Action action)
        {
            OnEnd(false, action);
        }

        /// <summary>The player of the end that runs clicks the vote button of that karma level.</summary>
        public static void Click(int level)
        {
            RuleChoiceController button = lobby ? voteButtons.buttons.ElementAtOrDefault(level - KarmaManager.minKarma) : null;
            if (!button)
            {
                Debug.Log(lobby ? "There is no vote button for that level." : "The lobby is not open.");
                return;
            }
            button.OnClick();
        }

        /// <summary>The player of the end that runs presses the random-votes button of the Karma category.</summary>
        public static void RandomVotes()
        {
            if (!lobby)
            {
                Debug.Log("The lobby is not open.");
                return;
            }
            voteButtons.SetRandomVotes();
        }

        /// <summary>The host starts a run with the lobby's rules; its HUD has a karma icon.</summary>
        public static void StartRun()
        {
            if (!lobby)
            {
                Debug.Log("A run is going on already.");
                return;
            }
            RuleBook rules = PreGameController.instance.readOnlyRuleBook;
            Object.Destroy(lobby);
            Object.Destroy(report);
            Run run = Run.Begin(rules);
            NewChild(NewChild(run.transform, "HUD").transform, "Karma icon", typeof(Image), typeof(KarmaIcon));
        }

        public static void ModifyKarma(int amount)
        {
            if (!KarmaManager.instance)
            {
                Debug.Log("No run is going on.");
                return;
            }
            KarmaManager.instance.ModifyKarma(amount);
        }

        /// <summary>The game-end report shows, then the run is destroyed and the lobby is back.</summary>
        public static void EndRun()
        {
            if (!Run.instance)
            {
                Debug.Log("No run is going on.");
                return;
            }
            report = new GameObject("Game end report", typeof(GameEndReportPanelController));
            report.GetComponent<GameEndReportPanelController>().SetDisplayData(new GameEndReportPanelController.DisplayData());
            Object.Destroy(Run.instance.gameObject);
            OpenLobby();
        }

        /// <summary>Types the line into the console as the player of the end that runs.</summary>
        public static void Submit(string line)
        {
            RoR2.Console.instance.SubmitCmd(MPEventSystem.currentUser, line, false);
        }

        /// <summary>Runs one frame: LateUpdate on every live, active behaviour.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour)
                {
                    behaviour.Send("LateUpdate");
                }
            }
        }

        /// <summary>The path of each object that a showing padlock sits on.</summary>
        public static string[] Padlocks()
        {
            return Object.FindObjectsOfType<Image>()
                .Where(image => image.gameObject.name == "KarmaLockBadge")
                .Select(image => PathOf(image.transform.parent))
                .ToArray();
        }

        internal static GameObject NewChild(Transform parent, string name, params Type[] components)
        {
            GameObject child = new GameObject(name, components);
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>Runs the action on one end, as if only that end ran.</summary>
        internal static void OnEnd(bool host, Action action)
        {
            bool wasHost = NetworkServer.active;
            EventSystem wasCurrent = EventSystem.current;
            NetworkServer.active = host;
            EventSystem.current = host ? hostEvents : clientEvents;
            try
            {
                action();
            }
            finally
            {
                NetworkServer.active = wasHost;
                EventSystem.current = wasCurrent;
            }
        }

        /// <summary>The static method marked with a matching attribute, in the assemblies built against the game.</summary>
        internal static MethodInfo FindHandler<T>(Func<T, bool> match) where T : Attribute
        {
            string game = typeof(Game).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic && assembly.GetReferencedAssemblies().Any(reference => reference.Name == game))
                .SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(method => method.GetCustomAttribute<T>() is T attribute && match(attribute));
        }

        /// <summary>Invokes the method and lets its own exception through, not reflection's wrapper.</summary>
        internal static void Invoke(MethodInfo method, object target, params object[] arguments)
        {
            try
            {
                method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private static NetworkUser NewUser(string name, NetworkConnection connection, out MPEventSystem events)
        {
            NetworkUser user = new GameObject(name, typeof(NetworkUser), typeof(PreGameRuleVoteController)).GetComponent<NetworkUser>();
            user.userName = name;
            user.connectionToClient = connection;
            events = new GameObject(name + " event system", typeof(MPEventSystem)).GetComponent<MPEventSystem>();
            events.localUser = new LocalUser { currentNetworkUser = user };
            return user;
        }

        private static void OpenLobby()
        {
            lobby = new GameObject("Lobby", typeof(PreGameController));
            RuleBook rules = PreGameController.instance.readOnlyRuleBook;
            NewChild(lobby.transform, "Rule book", typeof(RuleCategoryController)).GetComponent<RuleCategoryController>()
                .SetupGridVoteDisplay(RuleCatalog.karmaCategory, new RuleChoiceMask(), rules);
            voteButtons = NewChild(lobby.transform, "Vote buttons", typeof(RuleCategoryController)).GetComponent<RuleCategoryController>();
            voteButtons.SetupGridVoteDisplayPopout(RuleCatalog.karmaCategory, new RuleChoiceMask(), rules);
            RemoteGameBrowser.RemoteGameInfo otherLobby = new RemoteGameBrowser.RemoteGameInfo { ruleChoices = new[] { RuleCatalog.karmaRule.choices[3] } };
            NewChild(NewChild(lobby.transform, "Lobby browser").transform, "Other lobby", typeof(RemoteGameDetailsPanelController))
                .GetComponent<RemoteGameDetailsPanelController>().SetGameInfoInternal(ref otherLobby);
        }

        private static string PathOf(Transform transform)
        {
            return transform.parent ? PathOf(transform.parent) + "/" + transform.gameObject.name : transform.gameObject.name;
        }
    }
}
