/*
 * Holds one camera's id, name, recording server and status, and counts status changes made through
 * the Status setter until ResetStateCount clears the count.
 */
using System;

namespace MilestoneToZabbix
{
    enum CameraStatus { ONLINE, OFFLINE, UNKNOWN }

    class Camera
    {
        public Guid Guid { get => _guid; }
        /// <summary>
        /// Only a real change counts: UNKNOWN to ONLINE to ONLINE leaves the count at 1.
        /// </summary>
        public CameraStatus Status { get => _status; set { if (value != _status) _changeStateCount++; _status = value; } }
        public string Name { get => _name; }
        public string RecServer { get => _recServer; }
        public int ChangeStateCount { get => _changeStateCount; }

        public void ResetStateCount()
        {
            _changeStateCount = 0;
        }

        Guid _guid = new Guid();
        string _name = String.Empty;
        int _changeStateCount = 0;
        CameraStatus _status = CameraStatus.OFFLINE;
        string _recServer = string.Empty;

        public Camera(Guid guid, string name, string recServer)
        {
            _guid = guid;
            _name = name;
            _recServer = recServer;
            // A new camera starts as UNKNOWN, not as the field's OFFLINE default.
            _status = CameraStatus.UNKNOWN;
        }
    }
}
