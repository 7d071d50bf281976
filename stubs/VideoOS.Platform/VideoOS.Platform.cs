// Stands in for Milestone's MIP SDK and server: the server is a site file, one camera a line, "guid;name;recording server;state".
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using VideoOS.Platform.Data;

namespace VideoOS.Platform
{
    public enum Kind { Camera }
    public enum FolderType { No, SystemDefined }
    public class ServerId { public string ServerHostname; }
    public class FQID { public ServerId ServerId; public Guid ObjectId; public FolderType FolderType; }

    public class Item
    {
        public string Name;
        public FQID FQID;
        internal List<Item> Children;
        internal string State;
        public List<Item> GetChildren() => Children;
    }

    public class Configuration
    {
        internal static Uri Site;
        public static Configuration Instance { get; } = new Configuration();

        internal static List<Item> Cameras() => Site == null ? new List<Item>() : File.ReadAllLines(Site.LocalPath).Select(l => l.Split(';')).Select(l => new Item
        {
            Name = l[1],
            State = l[3],
            FQID = new FQID { ObjectId = new Guid(l[0]), ServerId = new ServerId { ServerHostname = l[2] } }
        }).ToList();

        // The site file, read anew: one folder a recording server, its cameras as children.
        public List<Item> GetItemsByKind(Kind kind) => Cameras().GroupBy(c => c.FQID.ServerId.ServerHostname)
            .Select(g => new Item { Name = g.Key, FQID = new FQID { FolderType = FolderType.SystemDefined }, Children = g.ToList() }).ToList();
    }

    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();
        public FQID MasterSite { get; } = new FQID { ServerId = new ServerId() };
    }
}

namespace VideoOS.Platform.Data
{
    public class EventData { public EventHeader EventHeader; }
    public class EventHeader { public EventSource Source; public string Message; }
    public class EventSource { public FQID FQID; }
}

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);
    public class ItemState { public FQID FQID; public string State; }
    public class CommunicationIdFilter { internal string Id; internal MessageReceiver Receiver; public CommunicationIdFilter(string id) => Id = id; }
    public static class MessageId { public static class Server { public const string NewEventIndication = "NewEvent"; } }

    public class Message
    {
        public string MessageId;
        public object Data;
        public Message(string messageId) => MessageId = messageId;
    }

    public static class MessageCommunicationManager
    {
        static MessageCommunication communication;
        public static void Start(ServerId serverId) => communication = new MessageCommunication();
        public static MessageCommunication Get(ServerId serverId) => communication;
        public static void Stop(ServerId serverId) => communication.Poll.Dispose();
    }

    public class MessageCommunication
    {
        public const string ProvideCurrentStateRequest = "StateRequest", ProvideCurrentStateResponse = "StateResponse";
        readonly List<CommunicationIdFilter> filters = new List<CommunicationIdFilter>();
        internal readonly System.Threading.Timer Poll;

        // Reads the site file again every second and tells of each camera whose state changed.
        internal MessageCommunication()
        {
            var last = Configuration.Cameras();
            Poll = new System.Threading.Timer(_ =>
            {
                var now = Configuration.Cameras();
                foreach (var c in now.Where(c => !last.Any(o => o.FQID.ObjectId == c.FQID.ObjectId && o.State == c.State)))
                    Deliver(MessageId.Server.NewEventIndication, new EventData { EventHeader = new EventHeader { Source = new EventSource { FQID = c.FQID }, Message = c.State } });
                last = now;
            }, null, 1000, 1000);
        }

        void Deliver(string id, object data) => filters.FindAll(f => f.Id == id).ForEach(f => f.Receiver(new Message(id) { Data = data }, null, null));

        public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
        {
            filter.Receiver = receiver;
            filters.Add(filter);
            return filter;
        }

        public void UnRegisterCommunicationFilter(object filter) => filters.Remove((CommunicationIdFilter)filter);

        public void TransmitMessage(Message message, FQID destination, FQID destinationEndpoint, FQID sender)
        {
            if (message.MessageId == ProvideCurrentStateRequest)
                Deliver(ProvideCurrentStateResponse, new Collection<ItemState>(Configuration.Cameras().Select(c => new ItemState { FQID = c.FQID, State = c.State }).ToList()));
        }
    }
}

namespace VideoOS.Platform.SDK
{
    public static class Environment
    {
        /// <summary>
        /// Empty here. The MIP SDK's Initialize sets up the SDK environment.
        /// </summary>
        public static void Initialize() { }
        /// <summary>
        /// Ignores all its arguments, unlike the SDK, which records the server and credential for a
        /// later Login.
        /// </summary>
        public static void AddServer(Uri uri, NetworkCredential credential, bool masterOnly) { }
        /// <summary>
        /// Only checks that the site file exists, then throws ServerNotFoundMIPException or points
        /// Configuration at it. The SDK connects to a real server, checks the credentials and can
        /// also throw InvalidCredentialsMIPException.
        /// </summary>
        public static void Login(Uri uri, bool masterOnly) => Configuration.Site = File.Exists(uri.LocalPath) ? uri : throw new Platform.ServerNotFoundMIPException();
        public static void RemoveAllServers() => Configuration.Site = null;
    }

    namespace Platform
    {
        public class ServerNotFoundMIPException : Exception { }
        public class InvalidCredentialsMIPException : Exception { }
    }

    namespace UI
    {
        public static class Environment { public static void Initialize() { } }
    }
}

namespace VideoOS.Platform.SDK.UI.LoginDialog
{
    public class DialogLoginForm : Form
    {
        public DialogLoginForm(Action<bool> setLoginResult)
        {
            var address = new TextBox { Dock = DockStyle.Top };
            var error = new Label { Dock = DockStyle.Fill };
            var login = new Button { Text = "Login", Dock = DockStyle.Bottom };
            login.Click += (s, e) =>
            {
                try
                {
                    SDK.Environment.Login(new Uri(address.Text), false);
                    setLoginResult(true);
                    Close();
                }
                catch (Exception ex) { error.Text = ex.Message; }
            };
            AcceptButton = login;
            Controls.AddRange(new Control[] { error, address, login });
        }
    }
}
