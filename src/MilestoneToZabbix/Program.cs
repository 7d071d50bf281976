/*
 * Picks service mode or console mode from how the process was started. In service mode it logs in
 * to the server named in the MilestoneServer setting with the process's default network
 * credentials, then hands control to MilestoneToZabbixService. In console mode it needs a command
 * argument, shows the SDK login dialog, and runs the command only if the dialog's callback
 * reported a successful login. Some commands drive the service object directly, while the others
 * manage the installed Windows service.
 */
using System;
using System.Linq;

using System.ServiceProcess;

namespace MilestoneToZabbix
{
    static class Program
    {
        /// <summary>
        /// Set only by SetLoginResult, which the login dialog calls. It stays false if the dialog
        /// is closed without logging in, so no command runs.
        /// </summary>
        static bool Connected = false;

        static void SetLoginResult(bool connected)
        {
            Connected = connected;
        }
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Service mode needs both a non-interactive session and no arguments. A
            // non-interactive start with arguments goes to the console branch.
            if (Environment.UserInteractive == false && args.Length == 0)
            {
                // running as service

                // get MilestoneServer URI from the application settings
                var milestoneServer = Properties.Settings.Default.MilestoneServer;
                // The setting must be an absolute URI, or the Uri constructor throws before any
                // SDK call.
                var milestoneServerUri = new Uri(milestoneServer);

                // setup credentials
                System.Net.NetworkCredential nc = System.Net.CredentialCache.DefaultNetworkCredentials;

                // Do SDK login
                VideoOS.Platform.SDK.Environment.Initialize();
                // The server is registered before Login is called on the same URI.
                VideoOS.Platform.SDK.Environment.AddServer(milestoneServerUri, nc, false);
                // Each login failure is rethrown as a plain Exception, so the service never
                // starts. The specific SDK exception types must come before the general catch.
                try
                {
                    VideoOS.Platform.SDK.Environment.Login(milestoneServerUri, false);
                }
                catch(VideoOS.Platform.SDK.Platform.ServerNotFoundMIPException)
                {
                    throw new Exception("Server not found: " + milestoneServer);
                }
                catch(VideoOS.Platform.SDK.Platform.InvalidCredentialsMIPException)
                {
                    throw new Exception("Invalid credentials");
                }
                catch (Exception ex)
                {
                    throw new Exception("General connection error: " + ex.Message);
                }

                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new MilestoneToZabbixService(false)
                };
                // ServiceBase.Run blocks until the service control manager stops the service.
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                if (args.Length == 0)
                {
                    Console.WriteLine("Error! If not running as a service specify command: discover, update, install, uninstall");
                    return;
                }
                // not running as service
                // New version of the LoginForm service login UI that uses the new optional parameter for MIPLogging.
                // The param defines a delegate, so this login UI can notify when login flow have been started and completed, which enables a more responsive UI

                // Initialize the SDK if not done already
                VideoOS.Platform.SDK.Environment.Initialize();

                // Use the .Net Classes
                VideoOS.Platform.SDK.UI.Environment.Initialize();

                // The dialog receives SetLoginResult as its callback. Application.Run blocks until
                // the form closes, so Connected reflects the login outcome on the next line.
                VideoOS.Platform.SDK.UI.LoginDialog.DialogLoginForm displayLoginForm = new VideoOS.Platform.SDK.UI.LoginDialog.DialogLoginForm(SetLoginResult);
                System.Windows.Forms.Application.Run(displayLoginForm);

                // Every command, including install, uninstall, start and stop, requires a
                // successful login first.
                if (Connected)
                {
                    MilestoneToZabbixService service = new MilestoneToZabbixService(true);
                    // An unrecognised command matches no case and the program exits without a
                    // message.
                    switch (args[0])
                    {
                        case "discover":
                            service.DoZabbixDiscovery(true);
                            VideoOS.Platform.SDK.Environment.RemoveAllServers();
                            break;
                        case "update":
                            service.DoZabbixDiscovery(true);
                            // Monitoring runs until Q is pressed. Any other key only reprints the
                            // prompt.
                            service.StartMonitoring();
                            while (true)
                            {
                                Console.WriteLine("Press q to quit");
                                var key = Console.ReadKey(true);
                                if (key.Key == ConsoleKey.Q)
                                    break;
                            }
                            service.StopMonitoring();
                            VideoOS.Platform.SDK.Environment.RemoveAllServers();
                            break;
                        case "install":
                            MilestoneToZabbixService.InstallService();
                            break;
                        case "uninstall":
                            MilestoneToZabbixService.UninstallService();
                            break;
                        case "start":
                            MilestoneToZabbixService.StartService();
                            break;
                        case "stop":
                            MilestoneToZabbixService.StopService();
                            break;
                    }
                }
            }
        }        
    }
}
