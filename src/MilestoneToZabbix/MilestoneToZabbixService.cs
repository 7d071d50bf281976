/*
 * Keeps a Zabbix server informed about Milestone cameras. Discovery walks the configuration tree
 * into _cameras and can send the cameras as Zabbix low-level discovery data. Monitoring subscribes
 * to state replies and new-event messages, asks once for the current state, and maps "Responding"
 * and "Not Responding" onto each known camera. A timer then pushes every camera's status and
 * change count to Zabbix at each interval. The message callbacks and the timer both use _cameras,
 * so discovery must fill it before monitoring starts; messages about cameras not in it are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using Zabbix;
using MilestoneToZabbix.Properties;

namespace MilestoneToZabbix
{
    class MilestoneToZabbixService : ServiceBase
    {
        /// <summary>
        /// Chooses where Log writes: the console when true, the service's event log otherwise.
        /// </summary>
        readonly bool _interactive;
        /// <summary>
        /// Keyed by ObjectId. AddCameras fills it, and SetStatus and SendStatus read it.
        /// </summary>
        readonly Dictionary<Guid, Camera> _cameras = new Dictionary<Guid, Camera>();
        /// <summary>
        /// Built when the service object is constructed, so the Zabbix server and port settings
        /// must be set before construction; later changes to them are not seen.
        /// </summary>
        readonly Sender _sender = new Sender(Settings.Default.ZabbixServer, Settings.Default.ZabbixPort);
        readonly string _host = Settings.Default.ZabbixHost;
        /// <summary>
        /// The timer, communication and filters are set only in StartMonitoring, so StopMonitoring
        /// relies on it having run first.
        /// </summary>
        Timer _timer;
        MessageCommunication _communication;
        object[] _filters;

        public MilestoneToZabbixService(bool interactive)
        {
            // This name matches the one the sc commands below create, delete, start and stop.
            ServiceName = "MilestoneToZabbix";
            _interactive = interactive;
        }

        protected override void OnStart(string[] args)
        {
            // Discovery runs first because SetStatus ignores any camera that is not already in
            // _cameras.
            DoZabbixDiscovery(true);
            StartMonitoring();
        }

        protected override void OnStop() => StopMonitoring();

        void Log(string message)
        {
            if (_interactive) Console.WriteLine(message);
            else EventLog.WriteEntry(message);
        }

        /// <summary>
        /// Adds cameras without clearing _cameras, so a camera that has left the configuration
        /// stays. Each camera becomes one discovery row with three macros, such as {#CAMERA_NAME}
        /// set to its name.
        /// </summary>
        public void DoZabbixDiscovery(bool sendToZabbix)
        {
            AddCameras(Configuration.Instance.GetItemsByKind(Kind.Camera));
            if (sendToZabbix)
                Send(() => _sender.SendDiscovery(_host, "milestone.camera.discovery", _cameras.Values.Select(c => new ZabbixLLDItem(
                    new Dictionary<string, string> { { "{#CAMERA_GUID}", c.Guid.ToString() }, { "{#CAMERA_NAME}", c.Name }, { "{#REC_SERVER}", c.RecServer } })).ToList()));
        }

        void AddCameras(List<Item> items)
        {
            foreach (var item in items)
            {
                // Any item whose FolderType is not No is treated as a folder and searched
                // recursively; only leaves become cameras.
                if (item.FQID.FolderType != FolderType.No)
                {
                    AddCameras(item.GetChildren());
                    continue;
                }
                // Assigning by index means a repeated ObjectId replaces the earlier entry instead
                // of throwing.
                var camera = _cameras[item.FQID.ObjectId] = new Camera(item.FQID.ObjectId, item.Name, item.FQID.ServerId.ServerHostname);
                Log($"Camera {camera.Name} {camera.Guid} on {camera.RecServer}");
            }
        }

        public void StartMonitoring()
        {
            var serverId = EnvironmentManager.Instance.MasterSite.ServerId;
            MessageCommunicationManager.Start(serverId);
            _communication = MessageCommunicationManager.Get(serverId);
            // Registers both filters before sending the request, so the
            // ProvideCurrentStateResponse reply has a receiver. The handles are kept for
            // StopMonitoring.
            _filters = new[] { MessageCommunication.ProvideCurrentStateResponse, MessageId.Server.NewEventIndication }
                .Select(id => _communication.RegisterCommunicationFilter(OnMessage, new CommunicationIdFilter(id))).ToArray();
            _communication.TransmitMessage(new Message(MessageCommunication.ProvideCurrentStateRequest), null, null, null);
            // UpdateInterval is in seconds, so 60 gives 60000 ms; the first SendStatus comes one
            // full interval after start.
            var interval = Settings.Default.UpdateInterval * 1000;
            _timer = new Timer(_ => SendStatus(), null, interval, interval);
        }

        public void StopMonitoring()
        {
            _timer.Dispose();
            foreach (var filter in _filters)
                _communication.UnRegisterCommunicationFilter(filter);
            MessageCommunicationManager.Stop(EnvironmentManager.Instance.MasterSite.ServerId);
        }

        object OnMessage(Message message, FQID destination, FQID sender)
        {
            // EventData carries one source and message. Any other data is cast to a collection of
            // ItemState, as in the current-state reply.
            if (message.Data is EventData data)
                SetStatus(data.EventHeader.Source.FQID, data.EventHeader.Message);
            else
                foreach (var state in (IEnumerable<ItemState>)message.Data)
                    SetStatus(state.FQID, state.State);
            return null;
        }

        void SetStatus(FQID fqid, string state)
        {
            // && binds tighter than ||, so the method returns when the state is neither of the two
            // strings or when the camera is unknown.
            if (state != "Responding" && state != "Not Responding" || !_cameras.TryGetValue(fqid.ObjectId, out var camera))
                return;
            camera.Status = state == "Responding" ? CameraStatus.ONLINE : CameraStatus.OFFLINE;
            Log($"{camera.Name}: {camera.Status}");
        }

        void SendStatus()
        {
            // Sends two items per camera, e.g. milestone.camera.status[<guid>] = ONLINE, and then
            // the change count.
            var items = new List<ZabbixItem>();
            foreach (var c in _cameras.Values)
            {
                items.Add(new ZabbixItem(_host, $"milestone.camera.status[{c.Guid}]", c.Status.ToString()));
                items.Add(new ZabbixItem(_host, $"milestone.camera.changes[{c.Guid}]", c.ChangeStateCount.ToString()));
                // Resets right after the count is read, so each send reports only the changes made
                // since the last one.
                c.ResetStateCount();
            }
            Send(() => _sender.Send(items));
        }

        /// <summary>
        /// Only ZabbixSenderException is caught and logged; other exceptions from send pass to the
        /// caller.
        /// </summary>
        void Send(Func<SenderResponse> send)
        {
            try
            {
                var response = send();
                Log($"Zabbix: {response.Response}, {response.Info}");
            }
            catch (Sender.ZabbixSenderException ex)
            {
                Log($"{ex.Message}: {ex.InnerException?.Message}");
            }
        }

        /// <summary>
        /// binPath is the path of the assembly holding Program. sc needs a space after each "=".
        /// </summary>
        public static void InstallService() => Sc($"create MilestoneToZabbix binPath= \"{typeof(Program).Assembly.Location}\" start= auto");
        public static void UninstallService() => Sc("delete MilestoneToZabbix");
        public static void StartService() => Sc("start MilestoneToZabbix");
        public static void StopService() => Sc("stop MilestoneToZabbix");

        /// <summary>
        /// Runs sc.exe without the shell and blocks until it exits.
        /// </summary>
        static void Sc(string arguments) => Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false }).WaitForExit();
    }
}
