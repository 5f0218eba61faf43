/*
 * Chooses the frame at startup: the ControllerIP init parameter, else the newest saved address,
 * which is moved to the front of the history and saved. The environment is initialized before
 * Log.Initialize, so the log gets that address's site uri. With an address it sends a connect
 * request. OnConnected asks for the system topology once connected, OnSystemDiscovered logs the
 * result, and the user profiles are loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using Jalvelin.VALRETEC.CCS.Client.Framework.Serialization;
using Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure;

namespace Jalvelin.VALRETEC.CCS.Client.FlexAppSettings
{
    /// <summary>
    /// The Flex application, as its host starts it: on Startup it sets up the environment of the
    /// frame named in the init parameters (else the last one used), the theme, the log, the
    /// connection and system discovery of the frame, and the user profiles. With no address it
    /// only logs that.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Startup += OnStartup;
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // A null load counts as an empty history, so FirstOrDefault below yields null.
            List<string> history = FlexSettingsSerializer.Load() ?? new List<string>();
            string address;
            if (!e.InitParams.TryGetValue(AppParameterDefinitions.ControllerIPKey, out address) || string.IsNullOrEmpty(address))
            {
                address = history.FirstOrDefault();
            }
            if (!string.IsNullOrEmpty(address))
            {
                // Remove then Insert keeps one copy of the address, newest first: history [b, a]
                // with address a becomes [a, b].
                history.Remove(address);
                history.Insert(0, address);
                FlexSettingsSerializer.Save(history);
                // only here: for no address the environment would name the fixed one of "localhost"
                FlexAppEnvironment.Instance.Initialize(address);
            }

            Resources.MergedDictionaries.Add(ThemeSerializer.ImportStyleResources());
            Log.Initialize(FlexAppEnvironment.Instance.WebSiteUri, address);
            if (string.IsNullOrEmpty(address))
            {
                Log.Write(LogDictionary.Category.FlexShell, "No frame address: give ControllerIP in the init parameters");
                return;
            }
            Log.Write(LogDictionary.Category.FlexShell, string.Format("Starting with frame {0}, theme {1}", address, FlexInfo.Instance.Theme));

            HostFrameInfo.Instance.FrameUri = address;
            // The reply comes back to OnConnected, and this instance is passed as the token.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(address, RequestType.Connect, null), OnConnected, this));

            // The handler is subscribed before LoadUsers so that a result raised during that call
            // is still logged.
            UserProfileManager.Instance.OnLoadUsersEvent += result => Log.Write(LogDictionary.Category.FlexShell, "Users loaded: " + result);
            UserProfileManager.Instance.LoadUsers();
        }

        private void OnConnected(RequestArguments args, object response, object token)
        {
            IConnection connection = (IConnection)response;
            Log.Write(LogDictionary.Category.FlexShell, string.Format("Connected to {0}: {1} {2}", args.Uri, connection.IsConnected, connection.Message));
            if (connection.IsConnected)
            {
                // Only a made connection goes on to discovery; appending ":1" turns the address
                // into a host:object uri, e.g. "host" becomes "host:1".
                DeviceManager.Instance.Request(new RequestContext(new RequestArguments(args.Uri + ":1", RequestType.SystemTopology, null), OnSystemDiscovered, this));
            }
        }

        private void OnSystemDiscovered(RequestArguments args, object response, object token)
        {
            // Any reply that is not an IObjectIdTree is logged as a failure.
            IObjectIdTree tree = response as IObjectIdTree;
            if (tree == null)
            {
                Log.Write(LogDictionary.Category.FlexShell, "System discovery failed: " + response);
                return;
            }
            // Only two levels are logged: each child of the root as a unit, with its own
            // children's names joined by commas.
            foreach (IObjectIdTreeNode unit in tree.Root.Children)
            {
                Log.Write(LogDictionary.Category.FlexShell, string.Format("Unit {0}: {1}", unit.Name, string.Join(", ", unit.Children.Select(d => d.Name))));
            }
        }
    }
}
