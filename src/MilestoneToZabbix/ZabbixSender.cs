/*
 * Sends data to a Zabbix server over the Zabbix sender TCP protocol. SendDiscovery turns
 * low-level-discovery rows into one JSON string and sends it as the value of a single item through
 * Send. Send wraps the items in a "sender data" request, frames it with the binary header, waits
 * for a reply, and parses the reply into a SenderResponse. Any failure inside the exchange
 * surfaces as ZabbixSenderException.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zabbix
{
    public class SenderResponse
    {
        [JsonProperty(PropertyName = "response")]
        public string Response { get; set; }
        [JsonProperty(PropertyName = "info")]
        public string Info { get; set; }
        
        public bool Success
        {
            get
            {
                // Case-sensitive exact match, so any other or missing response value counts as
                // failure.
                return (Response == "success");
            }
        }
    }

    public class ZabbixItem
    {
        public ZabbixItem() { }

        public ZabbixItem(string host, string key, string value)
        {
            this.host = host;
            this.key = key;
            this.value = value;
        }

        /// <summary>
        /// The lowercase property names are serialized unchanged and become the host, key and value
        /// fields of each request item.
        /// </summary>
        public string host { get; set; }
        public string key { get; set; }
        public string value { get; set; }
    }

    public class ZabbixLLDItem
    {
        public ZabbixLLDItem() { }
        public ZabbixLLDItem(Dictionary<string,string> values)
        {
            this.values = values;
        }

        /// <summary>
        /// Each dictionary becomes one JSON object, with one property per entry.
        /// </summary>
        public Dictionary<string, string> values { get; set; }
    }

    public class Sender
    {
        private int _port;
        private string _zabbixServer;

        /// <summary>
        /// 10051 is the port used when the caller gives none.
        /// </summary>
        public Sender(string zabbixServer, int port = 10051)
        {
            _zabbixServer = zabbixServer;
            _port = port;
        }

        public SenderResponse SendDiscovery(string host, string itemKey, List<ZabbixLLDItem> lldValues, int timeout = 1000)
        {
            // from LLD Aarray create properties by passing {#LLD_KEY} as KEY and LLD_VALUE as VALUE
            var jarray = new JArray();
            // For example, two rows {"{#NAME}":"Cam1"} and {"{#NAME}":"Cam2"} produce the item
            // value {"data":[{"{#NAME}":"Cam1"},{"{#NAME}":"Cam2"}]}.
            foreach (ZabbixLLDItem lldValue in lldValues)
            {
                var dataObject = new JObject();
                foreach (var kv in lldValue.values)
                {
                    dataObject.Add(new JProperty(kv.Key, kv.Value));
                }

                jarray.Add(dataObject);
            }

            var jsonForZabbix = new JObject(new JProperty("data", jarray));
            // serialize AND CREATE ZabbixItem
            string dataStringFinal = JsonConvert.SerializeObject(jsonForZabbix);
            ZabbixItem zabbixItem = new ZabbixItem(host, itemKey, dataStringFinal);
            // Discovery defaults to a 1000 ms reply wait, while plain Send defaults to 500 ms.
            return Send(new List<ZabbixItem>() { zabbixItem }, timeout);
        }

        public SenderResponse Send(List<ZabbixItem> zabbixData, int timeout = 500)
        {
            // A null list returns null without connecting. An empty list is still sent.
            if (zabbixData == null)
                return null;

            // Serializes as {"request":"sender data","data":[...items...]}.
            dynamic requestData = new System.Dynamic.ExpandoObject();
            requestData.request = "sender data";
            requestData.data = zabbixData.ToArray();
            string JSONrequestData = JsonConvert.SerializeObject(requestData);

            try
            {
                using (TcpClient tcpClient = new TcpClient(_zabbixServer, _port))
                {
                    using (NetworkStream objNs = tcpClient.GetStream())
                    {
                        byte[] sendHeader = Encoding.ASCII.GetBytes("ZBXD");
                        byte[] reserved = new byte[4];
                        byte[] flags = { 0x01 };
                        byte[] JSONrequest = Encoding.UTF8.GetBytes(JSONrequestData);
                        // The frame is "ZBXD", the flag byte 0x01, the payload length as a 4-byte
                        // int in machine byte order, and 4 zero bytes, followed by the UTF-8 JSON.
                        // That is a 13-byte header before the payload.
                        byte[] send = sendHeader.Concat(flags).Concat(BitConverter.GetBytes(JSONrequest.Length)).Concat(reserved).Concat(JSONrequest).ToArray();

                        objNs.Write(send, 0, send.Length);
                        objNs.Flush();

                        // Polls every 50 ms up to timeout/50 times. With 500, that is 10 polls
                        // (about 500 ms) before TimeoutException. A timeout under 50 allows no
                        // wait at all.
                        int _timeout = 0;
                        while (!objNs.DataAvailable)
                        {
                            if (_timeout < timeout / 50)
                            {
                                _timeout++;
                                System.Threading.Thread.Sleep(50);
                            }
                            else
                            {
                                throw new TimeoutException();
                            }
                        }
                        const int bytesize = 1024;
                        byte[] inStream = new byte[bytesize];
                        // A single read of at most 1024 bytes. The unused tail of the buffer stays
                        // zero.
                        objNs.Read(inStream, 0, inStream.Length);

                        string resultString = Encoding.UTF8.GetString(inStream);
                        // Cutting at the first '{' drops the binary reply header. If no '{'
                        // arrived, IndexOf returns -1, Substring throws, and the catch below wraps
                        // the error.
                        string returnString = resultString.Substring(resultString.IndexOf('{'));

                        return JsonConvert.DeserializeObject<SenderResponse>(returnString);
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, timeout, read and parse errors all arrive here and are wrapped,
                // keeping the original as the inner exception.
                throw new ZabbixSenderException("Error during ZabbixSender.Send()", ex);
            }
        }

        /// <summary>
        /// Nested in Sender, so callers refer to it as Sender.ZabbixSenderException.
        /// </summary>
        public class ZabbixSenderException : Exception
        {
            public ZabbixSenderException() { }
            public ZabbixSenderException(string message) : base(message) { }
            public ZabbixSenderException(string message, Exception inner) : base(message, inner) { }
        }
    }
}
